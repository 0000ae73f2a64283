/*
 * Keeps database connection strings in an XML file, each encrypted with RC2 under a key and IV
 * stored as hex in the file's CrypSP element, beside an encrypted user name and password. The
 * two-argument constructor either creates the file with a fresh key and those credentials, or
 * loads it and throws unless the stored credentials decrypt to the ones given. Only an instance
 * built that way can decrypt values or write them back. The parameterless constructor loads just
 * the key and IV, and its lookups return a hex bundle of key, lengths, cipher text and IV instead
 * of plain text. Lookups go first through a static dictionary that every instance shares; it is
 * filled from the XML on a miss and emptied by CacheReset.
 */
namespace Teltanex.CryptoServer
{
    using System;
    using System.Collections.Specialized;
    using System.Text;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml;
    using System.Xml.XPath;

    public sealed class clsConnectionsStrings
    {
        private string connFileName;
        private XmlDocument connXml;
        /// <summary>
        /// Used only to build transforms from Key and Vector, except when a new file is created and
        /// its own key and IV become Key and Vector.
        /// </summary>
        private RC2CryptoServiceProvider crypSP;
        /// <summary>
        /// Raw key bytes, parsed from the hex in C1 or taken from crypSP; cleared to null when the
        /// file or credentials are rejected.
        /// </summary>
        private byte[] Key;
        private byte[] Vector;
        /// <summary>
        /// Stays false unless the credential constructor finishes, and chooses between decrypting
        /// and bundling in getConnectionStringFromXML; modConnectionString refuses to run without
        /// it.
        /// </summary>
        private bool WithPassword;
        /// <summary>
        /// Static, so every instance in the process reads and clears the same entries, keyed
        /// "SERVER/MODULE", with "/bundle" appended for read-only instances.
        /// </summary>
        private static HybridDictionary ConnectionStringList;

        /// <summary>
        /// Reserializes the loaded document into a new one, so a caller's edits touch neither
        /// connXml nor the file.
        /// </summary>
        public XmlDocument ConnXml
        {
            get
            {
                XmlDocument x = new XmlDocument();
                x.XmlResolver = null;
                x.LoadXml(connXml.OuterXml);
                return x;
            }
        }
        /// <summary>
        /// Constructor para crear el archivo de configuracion
        /// </summary>
        /// <param name="UserName">Nombre de Usuario con Permiso</param>
        /// <param name="Password">Contraseña autorizada</param>
        public clsConnectionsStrings(string UserName, string Password)
        {
            connFileName = "c:\\Teltanex.Net\\Servicios\\ConnectionsStrings.xml.config";
            connXml = new XmlDocument();
            connXml.XmlResolver = null;
            crypSP = new RC2CryptoServiceProvider();
            // Throws on an invalid file or wrong credentials, so WithPassword is set only once
            // this call returns.
            OpenConnectionsStringsFile(UserName, Password);
            WithPassword = true;
            // The first instance of either constructor creates the shared list, and later
            // instances reuse it.
            if (ConnectionStringList == null)
            {
                ConnectionStringList = new HybridDictionary();
            }
        }

        /// <summary>
        /// Constructor para leer el archivo de configuracion
        /// </summary>
        public clsConnectionsStrings()
        {
            connFileName = "c:\\Teltanex.Net\\Servicios\\ConnectionsStrings.xml.config";
            connXml = new XmlDocument();
            connXml.XmlResolver = null;
            crypSP = new RC2CryptoServiceProvider();
            // Throws when the file is missing or lacks C1 or C2; this path never creates a file.
            OpenConnectionsStringsFile();
            if (ConnectionStringList == null)
            {
                ConnectionStringList = new HybridDictionary();
            }
        }

        /// <summary>
        /// Obtiene la cadena de conexión desde el archivo XML
        /// </summary>
        private string getConnectionStringFromXML(string Server, string Module)
        {
            // Element names are matched exactly by XPath, and modConnectionString stores them
            // upper-cased.
            Server = Server.ToUpper();
            Module = Module.ToUpper();
            XPathNavigator myNavigator = connXml.CreateNavigator();
            myNavigator = myNavigator.SelectSingleNode("/ConnectionsString/" + Server + "/" + Module);
            // A missing server or module gives an empty string, which is returned as is.
            string result = (myNavigator == null) ? string.Empty : myNavigator.Value;

            if (result != string.Empty)
            {
                if (WithPassword)
                {
                    // The C1 attribute holds the plain text's character count, which Decryptor
                    // uses to cut off trailing zero characters.
                    return Decryptor(result, int.Parse(myNavigator.GetAttribute("C1", "")));
                }
                else
                {
                    // For a 16-byte key, a C1 of 45 and 96 hex characters of cipher text, the
                    // bundle is "0010", 32 key digits, "002D", "0060", the cipher hex, then "0008"
                    // and 16 IV digits. Key and IV lengths count bytes, while the cipher length
                    // counts hex characters.
                    string bundle;
                    bundle = Key.Length.ToString("X4");
                    bundle += ToString(Key);
                    bundle += int.Parse(myNavigator.GetAttribute("C1", "")).ToString("X4");
                    bundle += result.Length.ToString("X4");
                    bundle += result;
                    bundle += Vector.Length.ToString("X4");
                    bundle += ToString(Vector);
                    return bundle;
                }
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Obtiene la cadena de conexión, usando la lista precargada
        /// </summary>
        public string getConnectionString(string Server, string Module)
        {
            Server = Server.ToUpper();
            Module = Module.ToUpper();
            string aux = string.Empty;
            // The cache key joins the upper-cased server and module names with "/", which no element
            // name holds, and read-only instances keep their hex bundles under keys of their own.
            string key = Server + "/" + Module + (WithPassword ? "" : "/bundle");
            if (ConnectionStringList.Contains(key))
            {
                aux = ConnectionStringList[key].ToString();
            }

            // An empty cached value counts as a miss, so a pair absent from the XML is read again
            // on every call.
            if (string.IsNullOrEmpty(aux))
            {
                aux = getConnectionStringFromXML(Server, Module);
                ConnectionStringList[key] = aux;
            }
            return aux;
        }

        /// <summary>
        /// Modifica el ConnectionString en caso de que lo encuentre
        /// </summary>
        public bool modConnectionString(string Server, string Module, string ConnectionString)
        {
            if (this.WithPassword != true)
            {
                throw new Exception("No tiene permisos para modificar este archivo");
            }
            Server = Server.ToUpper();
            Module = Module.ToUpper();
            //Guardamos string en lista precargada
            ConnectionStringList[Server + "/" + Module] = ConnectionString;
            
            string CS = Encryptor(ConnectionString);
            XmlElement root = connXml.DocumentElement;
            bool found = false;
            XmlNode XmlServer = null;
            XmlNode childNode = null;

            // Compares direct children of the root, CrypSP among them, by exact name; upper-casing
            // means no server name can equal "CrypSP".
            foreach (XmlNode node in root)
            {
                if (node.Name == Server)
                {
                    XmlServer = node;
                    found = true;
                    break;
                }
            }

            if (found)
            {
                found = false;
                foreach (XmlNode node in XmlServer)
                {
                    if (node.Name == Module)
                    {
                        childNode = node;
                        found = true;
                        break;
                    }
                }
            }
            else
            {
                // When the server is new, its module cannot exist yet, so the code falls through
                // to creating it.
                XmlServer = connXml.CreateNode(XmlNodeType.Element, Server, "");
                root.AppendChild(XmlServer);
                found = false;
            }

            if (found)
            {
                childNode.InnerText = CS;
                // Expects the existing module element to carry a C1 attribute, or GetNamedItem
                // returns null here.
                childNode.Attributes.GetNamedItem("C1").Value = ConnectionString.Length.ToString();
            }
            else
            {
                childNode = connXml.CreateNode(XmlNodeType.Element, Module, "");
                XmlAttribute xmlAttribute = connXml.CreateAttribute("C1");
                xmlAttribute.Value = ConnectionString.Length.ToString();
                childNode.Attributes.Append(xmlAttribute);
                childNode.InnerText = CS;
                XmlServer.AppendChild(childNode);
            }

            // Rewrites the whole file on each change.
            connXml.Save(connFileName);

            return true;
        }

        /// <summary>
        /// Resetea el cache de conexion de Base de datos
        /// </summary>
        public void CacheReset()
        {
           // Clears entries for every instance, then reloads the XML from disk; Key and Vector are
           // not reread.
           ConnectionStringList.Clear();
            if (System.IO.File.Exists(connFileName))
            {
                connXml.Load(connFileName);
            }
            else
            {
                // A root other than ConnectionsString makes every later lookup come back empty.
                connXml.LoadXml("<novalido/>"); //No existe
            }
        }

        /// <summary>
        /// Obtiene un archivo con el usuario y la contraseña
        /// </summary>
        private bool OpenConnectionsStringsFile(string UserName, string Password)
        {
            if (System.IO.File.Exists(connFileName))
            {
                connXml.Load(connFileName);
                string xKey = "", xVector = "", xUser = "", xUserL = "", xPassword = "", xPasswordL = "";
                XPathNavigator myNavigator = connXml.CreateNavigator();
                // A missing element reads as an empty string.
                xKey = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C1") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C1").Value;
                xVector = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C2") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C2").Value;
                xUser = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C3") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C3").Value;
                xUserL = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C4") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C4").Value;
                xPassword = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C5") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C5").Value;
                xPasswordL = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C6") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C6").Value;

                // C4 and C6 are not checked here; if either is missing or not a number, int.Parse
                // throws at the decrypt step.
                if (xKey == "" || xVector == "" || xUser == "" || xPassword == "")
                {
                    // Clears the instance state before throwing, and the constructor lets the
                    // exception propagate.
                    Key = null;
                    Vector = null;
                    connXml.LoadXml("<novalido/>");
                    connFileName = "<No Valido/>";
                    WithPassword = false;
                    throw new Exception("El archivo de configuración no es valido");
                }
                Key = ToByteArray(xKey);
                Vector = ToByteArray(xVector);
                // Key and Vector must be set first, because Decryptor reads them from the fields.
                xUser = Decryptor(xUser, int.Parse(xUserL));
                xPassword = Decryptor(xPassword, int.Parse(xPasswordL));
                // Ordinal, case-sensitive comparison of both values.
                if (xUser != UserName || xPassword != Password)
                {
                    connXml.LoadXml("<novalido/>");
                    connFileName = "<No Valido/>";
                    Key = null;
                    Vector = null;
                    WithPassword = false;
                    throw new Exception("No tiene permisos para leer este archivo");
                }
                return true;
            }
            else
            {
                // The provider generates a random key and IV on first access; Encryptor needs them
                // in the fields before the two calls below.
                Key = crypSP.Key;
                Vector = crypSP.IV;
                string tUser = Encryptor(UserName);
                string tPassword = Encryptor(Password);
                // The values inserted are hex digits and decimal lengths, so none of them needs
                // XML escaping.
                connXml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                    "<ConnectionsString>" +
                    "<CrypSP>" +
                    "<C1>" + ToString(Key) + "</C1>" +
                    "<C2>" + ToString(Vector) + "</C2>" +
                    "<C3>" + tUser + "</C3>" +
                    "<C4>" + UserName.Length + "</C4>" +
                    "<C5>" + tPassword + "</C5>" +
                    "<C6>" + Password.Length + "</C6>" +
                    "</CrypSP>" +
                    "</ConnectionsString>");
                // The file is written at once, and Save throws if its folder does not exist.
                connXml.Save(connFileName);
                return true;
            }
        }

        /// <summary>
        /// Obtiene un archivo  de las cadenas de conexion
        /// </summary>
        private bool OpenConnectionsStringsFile()
        {
            if (System.IO.File.Exists(connFileName))
            {
                connXml.Load(connFileName);
                string xKey = "", xVector = "";
                XPathNavigator myNavigator = connXml.CreateNavigator();
                xKey = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C1") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C1").Value;
                xVector = (myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C2") == null) ? "" : myNavigator.SelectSingleNode("/ConnectionsString/CrypSP/C2").Value;
                // Only key and IV are required; the credentials are neither read nor checked.
                if (xKey == "" || xVector == "")
                {
                    connXml.LoadXml("<novalido/>");
                    connFileName = "<No Valido/>";
                    throw new Exception("El archivo de configuración no es valido");
                }
                Key = ToByteArray(xKey);
                Vector = ToByteArray(xVector);
                return true;
            }
            else
            {
                connXml.LoadXml("<novalido/>");
                connFileName = "<No Valido/>";
                throw new Exception("No se encuentra Archivo de Configuración para las cadenas de conexión");
            }
        }

        /// <summary>
        /// Uses the provider's default CBC mode and PKCS7 padding. FlushFinalBlock pads to 8-byte
        /// blocks, so a 45-byte input gives 48 bytes, or 96 hex characters.
        /// </summary>
        private string Encryptor(string UserString)
        {
            ICryptoTransform Encryptor = crypSP.CreateEncryptor(Key, Vector);
            MemoryStream MemStrEncrypt = new MemoryStream();
            CryptoStream CrypStrEncrypt = new CryptoStream(MemStrEncrypt, Encryptor, CryptoStreamMode.Write);
            byte[] ENC = System.Text.Encoding.UTF8.GetBytes(UserString);
            CrypStrEncrypt.Write(ENC, 0, ENC.Length);
            CrypStrEncrypt.FlushFinalBlock();
            byte[] EncryptedValue = MemStrEncrypt.ToArray();
            return ToString(EncryptedValue);
        }

        /// <summary>
        /// The buffer is sized to the cipher text, which is at least the plain length. For 48
        /// cipher bytes holding 45 plain bytes, the last 3 stay zero and decode to null characters
        /// that Substring(0, 45) drops.
        /// </summary>
        private string Decryptor(string EncryptedString, int Lenght)
        {
            byte[] EncryptedValue = ToByteArray(EncryptedString);
            ICryptoTransform Decryptor = crypSP.CreateDecryptor(Key, Vector);
            MemoryStream MemStrDecrypt = new MemoryStream(EncryptedValue);
            CryptoStream CrypStrDecrypt = new CryptoStream(MemStrDecrypt, Decryptor, CryptoStreamMode.Read);
            byte[] DECRYP = new byte[EncryptedValue.Length];
            CrypStrDecrypt.Read(DECRYP, 0, EncryptedValue.Length);
            return System.Text.Encoding.UTF8.GetString(DECRYP).Substring(0, Lenght); //Elimina los ceros que ocurren por la codificacion del arreglo de bytes
        }

        /// <summary>
        /// Two upper-case hex digits per byte, so {0x0A, 0xFF} gives "0AFF" and an empty array
        /// gives "".
        /// </summary>
        private string ToString(byte[] B)
        {
            string R = "";
            foreach (byte t in B)
            {
                R += t.ToString("X2");
            }
            return R;
        }

        /// <summary>
        /// Reads characters in pairs, so "0AFF" gives {0x0A, 0xFF}. An odd final character is left
        /// in bt and dropped, and a non-hex pair makes byte.Parse throw.
        /// </summary>
        private byte[] ToByteArray(string S)
        {
            bool b = true;
            int i = -1;
            string bt = "";
            byte[] R = new byte[S.Length / 2];
            foreach (char c in S)
            {
                if (b)
                {
                    bt = c.ToString();
                    b = false;
                }
                else
                {
                    i++;
                    b = true;
                    bt += c.ToString();
                    R[i] = byte.Parse(bt, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
            }
            return R;
        }
    }

}
