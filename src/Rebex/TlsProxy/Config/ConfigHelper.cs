using System.IO;
using Rebex;
using Rebex.TlsProxy.Util.Serialization;

namespace Rebex.TlsProxy.Config
{
	/// <summary>
	/// Helper class for loading the <see cref="TlsProxyConfiguration"/>.
	/// </summary>
	internal static class ConfigHelper
	{
		/// <summary>
		/// Loads the configuration or uses the default configuration if file could not be loaded
		/// </summary>
		/// <param name="fileName">Name of the configuration file.</param>
		/// <param name="validate">Validates the configuration.</param>
		/// <returns>
		/// Loaded configuration or default configuration.
		/// </returns>
		public static TlsProxyConfiguration LoadOrDefault(string fileName = null, bool validate = true)
		{
			// A null name means the application's default configuration path.
			if (fileName == null)
				fileName = AppPaths.ConfigFilePath;
			// A missing file yields defaults rather than an error; parse and validation failures
			// still propagate.
			if (!File.Exists(fileName))
				return new TlsProxyConfiguration();

			// The file can disappear between the existence check and the read, so that case also
			// falls back to defaults.
			try
			{
				return Parse(File.ReadAllText(fileName), validate:validate);
			}
			catch (FileNotFoundException)
			{
				return new TlsProxyConfiguration();
			}
		}

		/// <summary>
		/// Parses the configuration given as UTF-8 encoded YAML.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <returns></returns>
		public static TlsProxyConfiguration Parse(byte[] configuration)
		{
			// Bytes are decoded as UTF-8, and this overload always validates.
			using (var ms = new MemoryStream(configuration))
			using (var sr = new StreamReader(ms, System.Text.Encoding.UTF8))
				return Parse(sr.ReadToEnd());
		}

		/// <summary>
		/// Parses the configuration given as YAML.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <param name="validate"></param>
		/// <returns></returns>
		public static TlsProxyConfiguration Parse(string configuration, bool validate = true)
		{
			// Passing null instead of a validator skips validation; "config.yaml" is the name
			// passed along with the text.
			return YamlConfigLoader
				.DeserializeValidated<TlsProxyConfiguration>(configuration, () => new TlsProxyConfigurationNodeOverride(), validate ? new TlsProxyConfigurationValidator() : null, "config.yaml");
		}

        public static string ToYaml(TlsProxyConfiguration config)
        {
            var serializer = new YamlConfigLoader();
            return serializer.SerializeToYaml(config);
        }

        /// <summary>
        /// Overwrites any existing file at the path.
        /// </summary>
        public static void SaveAsYaml(string path, TlsProxyConfiguration config)
        {
            var yaml = ToYaml(config);
            File.WriteAllText(path, yaml);
        }
    }
}
