using Xunit;

namespace garralor
{
    public class CustomActionsTests
    {
        public CustomActionsTests()
        {
            Installer.Reset();
        }

        [Fact]
        public void PreInstallAndPostUninstallSucceed()
        {
            Assert.Equal(0, Installer.Run("PreInstallAction"));
            Assert.Equal(0, Installer.Run("PostUninstallAction"));
        }
    }
}
