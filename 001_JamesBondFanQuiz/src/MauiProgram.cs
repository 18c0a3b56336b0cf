namespace JamesBondFanQuiz
{
    public static class MauiProgram
    {
        /// <summary>
        /// The start: the platform (Android's MauiApplication) calls this and may add its own services.
        /// </summary>
        public static MauiApp CreateMauiApp(Action<MauiAppBuilder> configurePlatform = null)
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
            configurePlatform?.Invoke(builder);
            return builder.Build();
        }
    }
}
