namespace ZennoRa.Droid
{
    /// <summary>
    /// Registered with the DependencyService by SplashActivity.cs. The splash screen is its own
    /// activity (SplashActivity), which hands over to MainActivity by itself, so there is nothing
    /// for the shared code to call here.
    /// </summary>
    public class SplashScreenHandler
    {
    }
}
