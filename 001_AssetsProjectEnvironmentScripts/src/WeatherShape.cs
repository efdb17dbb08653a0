namespace Assets.Project.Environment.Scripts
{
    /// <summary>The particle shape the weather shader draws. Its number goes to the shader: append only.</summary>
    public enum WeatherShape
    {
        Drop,
        Splash,
        Ring,
        Puff,
        Bolt,
        Curtain
    }
}
