/*
 * Entry point: logs a banner, builds isparameters from the arguments and stops if Parse returns
 * false. Otherwise it runs exactly one mode: artwork scanning takes priority over extraction, and
 * image scanning is the default when neither is chosen.
 */
using System;
using System.Threading.Tasks;
using NLog;

namespace ImageScannerDll
{
    class Program
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        static async Task Main(string[] args)
        {

            logger.Info(String.Format("Card Manager - Image Scanner v{0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));
            logger.Info("Copyright (c) Northwind Software Ltd 2011-{0}", DateTime.Today.Year);
            var parameters = new isparameters();
            // Parse reconfigures logging for /CMWEB, so messages after this line follow the new
            // settings.
            if (!parameters.Parse(args)) return;
            if (parameters.ArtworkScanner)
            {
                var scanner = new ArtworkScanner(parameters);
                await scanner.runAsync();
            }
            else if (parameters.ExtractImages)
            {
                var extractor = new ImageExtract(parameters);
                await extractor.runAsync();
            }
            else
            {
                var scanner = new ImageScanning(parameters);
                await scanner.runAsync();
            }
        }
    }
}
