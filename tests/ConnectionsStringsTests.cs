/*
 * Exercises clsConnectionsStrings against a real file on disk. Each test runs in a fresh, empty
 * temporary folder that is the working directory, so the class's fixed path starts out absent.
 * Credentialed instances create the file, store entries and read plain text back, while
 * parameterless instances only open an existing file and hand out a hex bundle. Tests call
 * CacheReset before reading when they need what the file holds rather than what the class already
 * cached.
 */
namespace Teltanex.CryptoServer.Tests
{
    using System;
    using System.IO;
    using System.Xml;
    using Xunit;

    /// <summary>
    /// One class, so the tests run one at a time: the working directory and the library's cache
    /// are both shared by the whole process.
    /// </summary>
    public sealed class ConnectionsStringsTests : IDisposable
    {
        // The class's fixed path; off Windows it is a file of this literal name in the working directory.
        private const string FileName = "c:\\Teltanex.Net\\Servicios\\ConnectionsStrings.xml.config";
        private readonly string previousDirectory;
        private readonly string folder;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; switching the
        /// working directory is what sends the class's relative file name into the temporary
        /// folder.
        /// </summary>
        public ConnectionsStringsTests()
        {
            previousDirectory = Environment.CurrentDirectory;
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        /// <summary>
        /// Runs after each test; the working directory is restored before the delete, so nothing is
        /// left inside the folder being removed.
        /// </summary>
        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CreatesFileStoresAndReadsBackPlainText()
        {
            // The first credentialed instance on an empty folder creates the file, which the next
            // assertion checks.
            clsConnectionsStrings writer = new clsConnectionsStrings("admin", "s3cret");
            Assert.True(File.Exists(FileName));
            Assert.True(writer.modConnectionString("srvA", "ventas", "Data Source=db1;Password=ñandú;"));
            Assert.True(writer.modConnectionString("srvA", "compras", "x"));

            clsConnectionsStrings reader = new clsConnectionsStrings("admin", "s3cret");
            // Clears the cached values so the reads below come from the file.
            reader.CacheReset();
            // Lookups ignore case in both names: the entry was stored as "srvA"/"ventas" and is
            // found as "SRVA"/"Ventas"; the non-ASCII characters survive the round trip.
            Assert.Equal("Data Source=db1;Password=ñandú;", reader.getConnectionString("SRVA", "Ventas"));
            Assert.Equal("x", reader.getConnectionString("SrvA", "COMPRAS"));
            // An unknown module yields an empty string, not an exception.
            Assert.Equal("", reader.getConnectionString("srvA", "nunca"));
        }

        [Fact]
        public void OpensExistingFileOnlyWithTheStoredPair()
        {
            // The first call creates the file with this pair, and the second opens it, so the same
            // pair is accepted again.
            new clsConnectionsStrings("admin", "s3cret");
            new clsConnectionsStrings("admin", "s3cret");
            Exception e = Assert.Throws<Exception>(() => new clsConnectionsStrings("admin", "otra"));
            Assert.Equal("No tiene permisos para leer este archivo", e.Message);
        }

        [Fact]
        public void ChangedEntryReadsBackWholeWhenShorterOrLonger()
        {
            // Overwriting with a shorter value and then a longer one checks that each read returns
            // exactly the latest value, with nothing left over from the previous one.
            clsConnectionsStrings cs = new clsConnectionsStrings("admin", "s3cret");
            cs.modConnectionString("srvC", "mod", "Data Source=db1;Initial Catalog=Ventas");
            cs.modConnectionString("srvC", "mod", "Data Source=db2");
            cs.CacheReset();
            Assert.Equal("Data Source=db2", cs.getConnectionString("srvC", "mod"));
            cs.modConnectionString("srvC", "mod", "Data Source=db3;Initial Catalog=Compras;User Id=sa");
            cs.CacheReset();
            Assert.Equal("Data Source=db3;Initial Catalog=Compras;User Id=sa", cs.getConnectionString("srvC", "mod"));
        }

        [Fact]
        public void ReadOnlyInstanceHandsOutTheBundleAndCannotWrite()
        {
            const string Value = "Data Source=db1;Password=x;";
            clsConnectionsStrings writer = new clsConnectionsStrings("admin", "s3cret");
            writer.modConnectionString("srvD", "mod", Value);

            // The writer has cached the plain text; the read-only instance still gets the bundle.
            clsConnectionsStrings readOnly = new clsConnectionsStrings();
            string bundle = readOnly.getConnectionString("srvD", "mod");

            XmlDocument file = new XmlDocument();
            file.Load(FileName);
            string key = file.SelectSingleNode("/ConnectionsString/CrypSP/C1").InnerText;
            string vector = file.SelectSingleNode("/ConnectionsString/CrypSP/C2").InnerText;
            // Entries sit under upper-cased server and module elements, so "srvD"/"mod" is stored
            // at SRVD/MOD.
            string cipher = file.SelectSingleNode("/ConnectionsString/SRVD/MOD").InnerText;
            Assert.Equal(32, key.Length);
            Assert.Equal(16, vector.Length);
            // Bundle layout: "0010" (16, half the key's 32 hex digits), then the key, then the
            // plain-text length and the cipher length as four hex digits each, then the cipher,
            // then "0008" and the vector. Value has 27 characters, so its length field is "001B".
            Assert.Equal("0010" + key + Value.Length.ToString("X4") + cipher.Length.ToString("X4") + cipher + "0008" + vector, bundle);

            // Once the reader has cached the bundle, a credentialed instance still reads plain text.
            readOnly.CacheReset();
            readOnly.getConnectionString("srvD", "mod");
            Assert.Equal(Value, writer.getConnectionString("srvD", "mod"));

            Exception e = Assert.Throws<Exception>(() => readOnly.modConnectionString("srvD", "mod", "y"));
            Assert.Equal("No tiene permisos para modificar este archivo", e.Message);
        }

        [Fact]
        public void OpeningFailsWithoutFileOrWithoutKey()
        {
            Exception e = Assert.Throws<Exception>(() => new clsConnectionsStrings());
            Assert.Equal("No se encuentra Archivo de Configuración para las cadenas de conexión", e.Message);

            // This file has C2 but no C1. Both constructors reject it, so the key is required
            // whether or not credentials are given.
            File.WriteAllText(FileName, "<ConnectionsString><CrypSP><C2>0102030405060708</C2><C3>00</C3><C5>00</C5></CrypSP></ConnectionsString>");
            e = Assert.Throws<Exception>(() => new clsConnectionsStrings());
            Assert.Equal("El archivo de configuración no es valido", e.Message);
            e = Assert.Throws<Exception>(() => new clsConnectionsStrings("admin", "s3cret"));
            Assert.Equal("El archivo de configuración no es valido", e.Message);
        }

        [Fact]
        public void CacheResetReloadsTheFile()
        {
            clsConnectionsStrings a = new clsConnectionsStrings("admin", "s3cret");
            // A separate instance writes after a was created, so a's cached view is stale until
            // CacheReset.
            new clsConnectionsStrings("admin", "s3cret").modConnectionString("srvF", "mod", "Data Source=db9");
            a.CacheReset();
            Assert.Equal("Data Source=db9", a.getConnectionString("srvF", "mod"));
        }
    }
}
