/*
 * Reads FullLogging from configuration on each access, so a change to that configuration applies
 * without a restart. A missing value reads as false.
 */
using Microsoft.Extensions.Configuration;

namespace QopsProxy.Services
{
    public class RuntimeConfigurationService
    {
        private readonly IConfiguration _configuration;

        public RuntimeConfigurationService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public bool FullLogging => _configuration.GetValue<bool>("FullLogging");
    }
}
