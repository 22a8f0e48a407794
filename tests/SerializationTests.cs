/*
 * Round-trips a fixed list of two servers through Serialization's sync and async writers, to a
 * file and to a stream. Each result is read back from the file with validation against
 * Servers.xsd. Results are told apart by type: SerializationSuccess carries the value and any
 * validation events, and SerializationFailure carries the exception. Every test works on its own
 * temp file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winify.Servers;
using Winify.Utilities.Serialization;
using Xunit;

namespace Winify.Tests
{
    /// <summary>
    /// The saved servers through Utilities/Serialization, against the caller's schema (Servers.xsd).
    /// </summary>
    public sealed class SerializationTests : IDisposable
    {
        const string Namespace = "urn:winify:servers";
        /// <summary>
        /// The schema is looked up next to the test assembly, so Servers.xsd has to be in the build
        /// output.
        /// </summary>
        static readonly string Schema = Path.Combine(Path.GetDirectoryName(typeof(SerializationTests).Assembly.Location), "Servers.xsd");
        /// <summary>
        /// GetTempFileName already creates an empty file, so tests overwrite it rather than create
        /// it.
        /// </summary>
        readonly string _file = Path.GetTempFileName();

        static readonly Servers.Servers Saved = new Servers.Servers
        {
            Server =
            {
                new Server { Name = "home", Url = "http://127.0.0.1:8070/", Username = "gotify", Password = "secret" },
                new Server { Name = "work", Url = "http://127.0.0.1:8071/", Username = "admin", Password = "admin" }
            }
        };

        /// <summary>
        /// A read passes only if it succeeds with no validation events and yields the same four
        /// fields per server, in the same order, as Saved.
        /// </summary>
        static void AssertRead(object state)
        {
            var success = Assert.IsType<SerializationSuccess<Servers.Servers>>(state);
            Assert.Empty(success.ValidationEventArgs);
            Assert.Equal(Saved.Server.Select(s => (s.Name, s.Url, s.Username, s.Password)),
                success.Result.Server.Select(s => (s.Name, s.Url, s.Username, s.Password)));
        }

        [Fact]
        public void RoundTripThroughAFileAndAStream()
        {
            Assert.IsType<SerializationSuccess<Servers.Servers>>(Serialization.Serialize(Saved, _file, "Servers", Namespace, CancellationToken.None));
            AssertRead(Serialization.Deserialize<Servers.Servers>(_file, Namespace, Schema, "Servers", CancellationToken.None));

            using (var stream = new MemoryStream())
            {
                Assert.IsType<SerializationSuccess<Servers.Servers>>(Serialization.Serialize(Saved, stream, "Servers", Namespace));
                // The stream's bytes are written to the file, so the same file-based Deserialize
                // checks what the stream writer produced.
                File.WriteAllBytes(_file, stream.ToArray());
            }

            AssertRead(Serialization.Deserialize<Servers.Servers>(_file, Namespace, Schema, "Servers", CancellationToken.None));
        }

        [Fact]
        public async Task RoundTripAsync()
        {
            Assert.IsType<SerializationSuccess<Servers.Servers>>(await Serialization.SerializeAsync(Saved, _file, "Servers", Namespace, CancellationToken.None));
            AssertRead(await Serialization.DeserializeAsync<Servers.Servers>(_file, Namespace, Schema, "Servers", CancellationToken.None));

            using (var stream = new MemoryStream())
            {
                Assert.IsType<SerializationSuccess<Servers.Servers>>(await Serialization.SerializeAsync(Saved, stream, "Servers", Namespace, CancellationToken.None));
                File.WriteAllBytes(_file, stream.ToArray());
            }

            AssertRead(await Serialization.DeserializeAsync<Servers.Servers>(_file, Namespace, Schema, "Servers", CancellationToken.None));
        }

        [Fact]
        public void InvalidDocumentCarriesItsValidationEvents()
        {
            // The Colour element is there to make validation report events, while the document
            // stays well formed.
            File.WriteAllText(_file, $"<Servers xmlns=\"{Namespace}\"><Server><Name>home</Name><Colour>red</Colour></Server></Servers>");

            // Validation problems do not turn the result into a failure: it is still a success,
            // with the events in ValidationEventArgs and Name still read.
            var success = Assert.IsType<SerializationSuccess<Servers.Servers>>(
                Serialization.Deserialize<Servers.Servers>(_file, Namespace, Schema, "Servers", CancellationToken.None));

            Assert.NotEmpty(success.ValidationEventArgs);
            Assert.Equal("home", success.Result.Server.Single().Name);
        }

        [Fact]
        public async Task WrongRootOrMissingFileIsAFailure()
        {
            Serialization.Serialize(Saved, _file, "Servers", Namespace, CancellationToken.None);

            // Asking for root Settings when the file's root is Servers gives a failure wrapping
            // InvalidOperationException instead of a thrown exception.
            Assert.IsType<InvalidOperationException>(Assert.IsType<SerializationFailure>(
                Serialization.Deserialize<Servers.Servers>(_file, Namespace, Schema, "Settings", CancellationToken.None)).Exception);
            // A missing file is reported the same way, as a failure holding FileNotFoundException.
            Assert.IsType<FileNotFoundException>(Assert.IsType<SerializationFailure>(
                await Serialization.DeserializeAsync<Servers.Servers>(_file + ".missing", Namespace, Schema, "Servers", CancellationToken.None)).Exception);
        }

        public void Dispose() => File.Delete(_file);
    }
}
