/*
 * Checks that Registry.RemoveProgId deletes both protocol keys under the current user's
 * Software\Classes, together with their shell\open\command subkeys. A sibling key whose name only
 * starts with the same text is left in place.
 */
using Xunit;
using WinRegistry = Microsoft.Win32.Registry;

namespace Desktop.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void RemoveProgIdDeletesTheProtocolKeysOnly()
        {
            foreach (var progId in new[] { "Jaltetra", "Jaltetra-Login" })
            {
                WinRegistry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}\shell\open\command").Close();
            }
            WinRegistry.CurrentUser.CreateSubKey(@"Software\Classes\JaltetraOther").Close();

            Registry.RemoveProgId();

            using (var classes = WinRegistry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                Assert.Null(classes.OpenSubKey("Jaltetra"));
                Assert.Null(classes.OpenSubKey("Jaltetra-Login"));
                Assert.NotNull(classes.OpenSubKey("JaltetraOther"));
                // RemoveProgId leaves this key, so the test deletes it itself.
                classes.DeleteSubKeyTree("JaltetraOther");
            }
        }
    }
}
