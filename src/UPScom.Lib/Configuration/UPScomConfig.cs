/*
 * Static helpers that write a settings object as JSON and read it back, logging each step through
 * a shared logger that defaults to a no-op. CheckConfigAndCreate writes an indented default
 * instance only when the file is absent. ReWriteConfigFile saves to the shared ConfigFilename,
 * which callers set first; while that name is empty, the write is a logged no-op. Failures are
 * logged and rethrown with their original stack.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UPScom.Lib.Configuration
{
    public static class UPScomConfig
    {
        /// <summary>
        /// Shared by every caller. It starts empty, so ReWriteConfigFile writes nothing until a
        /// path is assigned.
        /// </summary>
        public static string ConfigFilename = String.Empty;

        private static ILogger _logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        /// <summary>
        /// Set the logger instance for configuration operations
        /// </summary>
        /// <param name="logger">Logger instance</param>
        public static void SetLogger(ILogger? logger)
        {
            // Falling back to NullLogger keeps _logger non-null, so the other methods log without
            // null checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        }

        public static void CheckConfigAndCreate<T>(string filename)
        {
            try
            {
                if (System.IO.File.Exists(filename))
                {
                    _logger.LogDebug("Configuration file already exists: {Filename}", filename);
                    return;
                }

                _logger.LogInformation("Creating new configuration file: {Filename}", filename);
                // Activator.CreateInstance<T> needs a public parameterless constructor. The new
                // object carries the type's field defaults, and those become the file's contents.
                T obj = Activator.CreateInstance<T>();
                var options = new JsonSerializerOptions { WriteIndented = true };
                WriteObjectToJsonFile<T>(obj, filename, options);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check or create configuration file: {Filename}", filename);
                throw;
            }
        }

        public static void ReWriteConfigFile<T>(T obj)
        {
            try
            {
                _logger.LogDebug("Rewriting configuration file: {Filename}", ConfigFilename);
                var options = new JsonSerializerOptions { WriteIndented = true };
                WriteObjectToJsonFile<T>(obj, ConfigFilename, options);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to rewrite configuration file: {Filename}", ConfigFilename);
                throw;
            }
        }

        /// <summary>
        /// Null options means the System.Text.Json defaults, which write compact JSON; the two
        /// methods above pass WriteIndented. An empty or null filename returns after a warning
        /// instead of throwing.
        /// </summary>
        public static void WriteObjectToJsonFile<T>(T obj, string filename, JsonSerializerOptions? options = null)
        {
            if (string.IsNullOrEmpty(filename))
            {
                _logger.LogWarning("Attempted to write config with empty filename");
                return;
            }

            try
            {
                string jsonString = JsonSerializer.Serialize(obj, options);
                // WriteAllText replaces any existing file in full.
                System.IO.File.WriteAllText(filename, jsonString);
                _logger.LogDebug("Configuration written to file: {Filename}", filename);
            }
            catch (JsonException ex)
            {
                // Each catch logs with its own message and rethrows with throw;, which keeps the
                // original stack. CheckConfigAndCreate and ReWriteConfigFile then log the same
                // failure again.
                _logger.LogError(ex, "JSON serialization failed for config file: {Filename}", filename);
                throw;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Failed to write configuration file: {Filename}", filename);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error writing configuration file: {Filename}", filename);
                throw;
            }
        }

        public static T? ReadObjectFromJsonFile<T>(string filename, JsonSerializerOptions? options = null)
        {
            try
            {
                if (!System.IO.File.Exists(filename))
                {
                    _logger.LogWarning("Configuration file not found: {Filename}", filename);
                    // A missing file is not an error here: default(T) is returned, which is null
                    // for reference types, so the result needs a null check.
                    return default(T);
                }

                string jsonString = System.IO.File.ReadAllText(filename);
                // A JSON text of null also yields null, and malformed text raises the
                // JsonException handled below.
                var result = JsonSerializer.Deserialize<T>(jsonString, options);
                _logger.LogDebug("Configuration loaded from file: {Filename}", filename);
                return result;
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "JSON deserialization failed for config file: {Filename}", filename);
                throw;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Failed to read configuration file: {Filename}", filename);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error reading configuration file: {Filename}", filename);
                throw;
            }
        }
    }
}
