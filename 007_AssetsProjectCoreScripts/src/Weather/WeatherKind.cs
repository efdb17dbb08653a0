namespace Assets.Project.Core.Scripts.Weather
{
    /// <summary>Declared in order of severity: callers compare kinds with &gt;=.</summary>
    public enum WeatherKind
    {
        Clear,
        Cloudy,
        Drizzle,
        Rain,
        Storm,

        /// <summary>Heavy rain is Rain; the light rain is Drizzle.</summary>
        RainHeavy = Rain
    }

    /// <summary>The forecast's weather at one hour, each value 0..1; see WeatherForecast.Sample.</summary>
    public struct WeatherSample
    {
        public float Clouds;
        public float Rain;
        public float Storm;
        public float Rainbow;
    }
}
