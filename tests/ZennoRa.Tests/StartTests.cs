using Xunit;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 1 and 2: the launcher starts the app on LoginPage; a typed login reaches StartPage.</summary>
	public class StartTests : DeviceTest
	{
		[Fact]
		public void LauncherShowsLoginPageAndLoginReachesStartPage()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
		}
	}
}
