using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace UPScom.Lib.Configuration
{
    /// <summary>
    /// Extension methods for configuration binding and service registration
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Add UPS configuration options to the service collection with proper binding and validation
        /// </summary>
        /// <param name="services">The service collection</param>
        /// <param name="configuration">The configuration root</param>
        /// <returns>The service collection for method chaining</returns>
        public static IServiceCollection AddUpsConfiguration(this IServiceCollection services, IConfiguration configuration)
        {
            // Register individual configuration sections
            services.AddOptions<ServerSettingsOptions>()
                .Bind(configuration.GetSection(ServerSettingsOptions.SectionName))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            // ValidateOnStart makes settings that fail validation stop the host at startup,
            // instead of failing at first use.
            services.AddOptions<DeviceSettingsOptions>()
                .Bind(configuration.GetSection(DeviceSettingsOptions.SectionName))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            // E-mail: only the battery level is validated; its required addresses would refuse a configuration with e-mail unused
            services.AddOptions<EmailSettingsOptions>()
                .Bind(configuration.GetSection(EmailSettingsOptions.SectionName))
                .Validate(o => Validator.TryValidateObject(o.MailOnBatteryLow, new ValidationContext(o.MailOnBatteryLow), null, true), "Battery level must be between 0 and 100")
                .ValidateOnStart();

            services.AddOptions<ShutdownSettingsOptions>()
                .Bind(configuration.GetSection(ShutdownSettingsOptions.SectionName))
                .ValidateDataAnnotations()
                .ValidateOnStart();

            // Add configuration change monitoring
            services.AddSingleton<IConfigurationChangeMonitor, ConfigurationChangeMonitor>();

            return services;
        }
    }
}
