/*
 * Reads and writes XML files and streams with XmlSerializer and returns a SerializationState,
 * either SerializationSuccess<T> or SerializationFailure, for the outcome. Each method first takes
 * a serializer from a shared thread-safe cache keyed by type, root name and namespace.
 * Deserializing validates against the schema at schemaUri while reading and hands the gathered
 * validation events back with either outcome. Serializing writes the whole document into memory
 * first, and only then opens the target file or copies to the given stream.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Winify.Utilities.Serialization
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Schema;
    using System.Xml;
    using System.Xml.Serialization;
    using Horizon.Utilities.Serialization;
    using JetBrains.Annotations;

    [PublicAPI]
    public static class Serialization
    {
        /// <summary>
        /// Keyed by (type, root name, namespace), so the same T with another root name or namespace
        /// gets its own serializer. When two threads miss the same key at once, GetOrAdd may run
        /// the factory twice, but only one result is stored and both callers get it.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string, string), XmlSerializer> XmlSerializers =
            new ConcurrentDictionary<(Type, string, string), XmlSerializer>();

        /// <summary>
        /// A serializer made for a root attribute builds and loads an assembly of its own that is
        /// never unloaded, so one is kept for each type, root name and namespace.
        /// </summary>
        private static XmlSerializer GetXmlSerializer<T>(string rootName, string targetNamespace) =>
            XmlSerializers.GetOrAdd((typeof(T), rootName, targetNamespace), _ =>
                new XmlSerializer(typeof(T), new XmlRootAttribute(rootName) { Namespace = targetNamespace }));

        /// <summary>
        /// The parameter order differs from the Serialize overloads: targetNamespace comes before
        /// rootName here. Returns SerializationSuccess&lt;T&gt; with the read object, or
        /// SerializationFailure with the exception, and both carry the validation events raised up
        /// to that point.
        /// </summary>
        public static SerializationState Deserialize<T>(string file,
            string targetNamespace,
            string schemaUri,
            string rootName,
            CancellationToken cancellationToken)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);

            // Because a ValidationEventHandler is attached, the validating reader reports schema
            // errors to it instead of throwing. A document that breaks the schema can therefore
            // still come back as SerializationSuccess, so callers have to look in this list for
            // events whose Severity is Error.
            var validationEventArgs = new List<ValidationEventArgs>();
            void OnValidationEventHandler(object sender, ValidationEventArgs e)
            {
                validationEventArgs.Add(e);
            }

            // With DtdProcessing.Prohibit, any DOCTYPE in the file throws and lands in the catch
            // below as a failure. The flags let the document add schemas inline or through
            // schemaLocation, send warnings as well as errors to the handler, and enforce key and
            // unique constraints.
            var settings = new XmlReaderSettings
            {
                Async = false,
                DtdProcessing = DtdProcessing.Prohibit,
                ValidationType = ValidationType.Schema,
                ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                  XmlSchemaValidationFlags.ProcessSchemaLocation |
                                  XmlSchemaValidationFlags.ReportValidationWarnings |
                                  XmlSchemaValidationFlags.ProcessIdentityConstraints,
                Schemas = new XmlSchemaSet()
            };
            settings.ValidationEventHandler += OnValidationEventHandler;
            // Loads the schema for targetNamespace from schemaUri. This runs before the try, so a
            // schema that cannot be loaded throws to the caller instead of becoming a
            // SerializationFailure. The same holds for building the serializer above.
            settings.Schemas.Add(targetNamespace, schemaUri);

            try
            {
                // FileShare.Read lets other readers open the file at the same time but keeps
                // writers out while it is parsed. An exception from opening the file ends up in
                // the catch as a failure.
                using var fileStream = Miscellaneous.GetFileStream(
                    file,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    cancellationToken,
                    1000,
                    60000);
                using var reader = XmlReader.Create(fileStream, settings);

                var result = (T) xmlSerializer.Deserialize(reader);

                // The result is handed the same list instance that the handler filled, not a copy.
                return new SerializationSuccess<T>(result, validationEventArgs);
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception, validationEventArgs);
            }
            finally
            {
                settings.ValidationEventHandler -= OnValidationEventHandler;
            }
        }

        /// <summary>
        /// Takes the same steps and gives the same result as Deserialize. Only opening the file is
        /// awaited; XmlSerializer.Deserialize still parses synchronously.
        /// </summary>
        public static async Task<SerializationState> DeserializeAsync<T>(string file,
            string targetNamespace,
            string schemaUri,
            string rootName,
            CancellationToken cancellationToken)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);

            var validationEventArgs = new List<ValidationEventArgs>();
            void OnValidationEventHandler(object sender, ValidationEventArgs e)
            {
                validationEventArgs.Add(e);
            }

            var settings = new XmlReaderSettings
            {
                Async = true,
                DtdProcessing = DtdProcessing.Prohibit,
                ValidationType = ValidationType.Schema,
                ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema |
                                  XmlSchemaValidationFlags.ProcessSchemaLocation |
                                  XmlSchemaValidationFlags.ReportValidationWarnings |
                                  XmlSchemaValidationFlags.ProcessIdentityConstraints,
                Schemas = new XmlSchemaSet()
            };
            settings.ValidationEventHandler += OnValidationEventHandler;
            settings.Schemas.Add(targetNamespace, schemaUri);

            try
            {
                using var fileStream = await Miscellaneous.GetFileStreamAsync(file,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    cancellationToken,
                    1000,
                    60000);
                using var reader = XmlReader.Create(fileStream, settings);

                var result = (T) xmlSerializer.Deserialize(reader);

                return new SerializationSuccess<T>(result, validationEventArgs);
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception, validationEventArgs);
            }
            finally
            {
                settings.ValidationEventHandler -= OnValidationEventHandler;
            }
        }

        /// <summary>
        /// Builds the whole document in memory and opens the file only after that has worked, so a
        /// serialization error leaves an existing file as it was. On success the result carries no
        /// value and no validation list.
        /// </summary>
        public static SerializationState Serialize<T>(T value,
            string file,
            string rootName,
            string targetNamespace,
            CancellationToken cancellationToken)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);
#pragma warning disable CA1031
            try
            {
                using var xmlMemoryStream = new MemoryStream();
                {
                    // The writer is declared with using inside the inner block, so it is disposed
                    // when that block closes, before the buffer is copied out. CloseOutput stays
                    // at its default of false, so the memory stream remains open.
                    using var xmlWriter = XmlWriter.Create(
                        xmlMemoryStream,
                        new XmlWriterSettings
                        {
                            Async = false,
                            Indent = true,
                            IndentChars = "    ",
                            OmitXmlDeclaration = false
                        });

                    // Mapping only the empty prefix to targetNamespace makes it the default
                    // namespace, so elements are written without a prefix. Passing this set also
                    // replaces the xsi and xsd declarations that XmlSerializer would otherwise
                    // add.
                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add(string.Empty, targetNamespace);

                    xmlSerializer.Serialize(xmlWriter, value, namespaces);
                    xmlWriter.Flush();
                }

                // FileMode.Create makes a new file or truncates an existing one. FileShare.None
                // keeps every other handle out until the copy ends.
                using (var fileStream = Miscellaneous.GetFileStream(
                    file,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    cancellationToken,
                    1000,
                    60000))
                {
                    // Writing left the position at the end of the buffer. Without rewinding,
                    // CopyTo would copy nothing and leave an empty file.
                    xmlMemoryStream.Position = 0L;
                    xmlMemoryStream.CopyTo(fileStream);
                }
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception);
            }
#pragma warning restore CA1031

            return new SerializationSuccess<T>();
        }

        /// <summary>
        /// Writes at the caller's stream's current position and neither rewinds nor closes it, so
        /// the caller keeps ownership. No token is taken because every step runs synchronously.
        /// </summary>
        public static SerializationState Serialize<T>(T value,
            Stream stream,
            string rootName,
            string targetNamespace)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);
#pragma warning disable CA1031
            try
            {
                using var xmlMemoryStream = new MemoryStream();
                {
                    using var xmlWriter = XmlWriter.Create(
                        xmlMemoryStream,
                        new XmlWriterSettings
                        {
                            Async = false,
                            Indent = true,
                            IndentChars = "    ",
                            OmitXmlDeclaration = false
                        });

                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add(string.Empty, targetNamespace);

                    xmlSerializer.Serialize(xmlWriter, value, namespaces);
                    xmlWriter.Flush();
                }

                xmlMemoryStream.Position = 0L;
                xmlMemoryStream.CopyTo(stream);
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception);
            }
#pragma warning restore CA1031

            return new SerializationSuccess<T>();
        }

        /// <summary>
        /// Works like the synchronous file overload, except that flushing, opening and copying are
        /// awaited. If the token is cancelled during the copy, the exception reaches the catch
        /// after the file has already been truncated.
        /// </summary>
        public static async Task<SerializationState> SerializeAsync<T>(T value,
            string file,
            string rootName,
            string targetNamespace,
            CancellationToken cancellationToken)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);
#pragma warning disable CA1031
            try
            {
                using var xmlMemoryStream = new MemoryStream();
                {
                    using var xmlWriter = XmlWriter.Create(
                        xmlMemoryStream,
                        new XmlWriterSettings
                        {
                            Async = true,
                            Indent = true,
                            IndentChars = "    ",
                            OmitXmlDeclaration = false
                        });

                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add(string.Empty, targetNamespace);

                    xmlSerializer.Serialize(xmlWriter, value, namespaces);
                    await xmlWriter.FlushAsync();
                }

                using (var fileStream = await Miscellaneous.GetFileStreamAsync(
                    file,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    cancellationToken,
                    1000,
                    60000))
                {
                    xmlMemoryStream.Position = 0L;
                    // Copies in chunks of 81920 bytes, the same buffer size the CopyToAsync
                    // overload without a size uses.
                    await xmlMemoryStream.CopyToAsync(fileStream, 81920, cancellationToken);
                }
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception);
            }
#pragma warning restore CA1031

            return new SerializationSuccess<T>();
        }

        /// <summary>
        /// The token is used only by the copy. The caller's stream is written from its current
        /// position and is left open.
        /// </summary>
        public static async Task<SerializationState> SerializeAsync<T>(T value,
            Stream stream,
            string rootName,
            string targetNamespace,
            CancellationToken cancellationToken)
        {
            var xmlSerializer = GetXmlSerializer<T>(rootName, targetNamespace);
#pragma warning disable CA1031
            try
            {
                using var xmlMemoryStream = new MemoryStream();
                {
                    using var xmlWriter = XmlWriter.Create(
                        xmlMemoryStream,
                        new XmlWriterSettings
                        {
                            Async = true,
                            Indent = true,
                            IndentChars = "    ",
                            OmitXmlDeclaration = false
                        });

                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add(string.Empty, targetNamespace);

                    xmlSerializer.Serialize(xmlWriter, value, namespaces);
                    await xmlWriter.FlushAsync();
                }

                xmlMemoryStream.Position = 0L;
                await xmlMemoryStream.CopyToAsync(stream, 81920, cancellationToken);
            }
            catch (Exception exception)
            {
                return new SerializationFailure(exception);
            }
#pragma warning restore CA1031

            return new SerializationSuccess<T>();
        }
    }
}
