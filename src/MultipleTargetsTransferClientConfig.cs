/*
 * Settings for the multi-target client: an array of per-target configs, each carrying an Enabled
 * flag.
 */
using System.Linq;
using brirelio.Next.AppConfig;

namespace brirelio.DataTransfer.Client
{
    public class MultipleTargetsTransferClientConfig:Config
    {
        /// <summary>
        /// The default holds a single enabled entry.
        /// </summary>
        public MultipleTargetsTransferClientConfig() => ClientConfigs = new[] { new TransferClientConfigWithEnablity() { Enabled = true } };

        public MultipleTargetsTransferClientConfig(TransferClientConfigWithEnablity[] configs) => ClientConfigs = configs;

        public TransferClientConfigWithEnablity[] ClientConfigs { get; set; }

        /// <summary>
        /// True only when two or more entries are enabled. The first entry is used regardless of
        /// its flag.
        /// </summary>
        public bool UseMultipleConfig => ClientConfigs.Count(c => c.Enabled) > 1;
    }
}
