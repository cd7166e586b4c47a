using QuabeRia.Apps.Common.Services.Reporting;

namespace QuabeRia.Apps.Common.Initializers
{
    public static class AppInitializerFactory
    {
        public static IInitializer CreateXamarinAppInitializer()
        {
            return new XamarinAppInitializer();
        }

        /// <summary>
        /// Starts error reporting, which every Log.Error and TrackCrash needs.
        /// </summary>
        private class XamarinAppInitializer : IInitializer
        {
            public void Init()
            {
                ErrorReportService.Init();
            }
        }
    }
}
