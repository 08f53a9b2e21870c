/*
 * Opens a LauncherWindow built with true, which this test treats as a preview that is already
 * finished, and reads its private controls by reflection. It checks that the window shows the
 * finished state and that each tab button changes the notes label.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TelriZo.Launcher.Tests
{
    public sealed class LauncherWindowTests
    {
        private static T Field<T>(LauncherWindow window, string name)
        {
            // If a field is renamed, GetField returns null and the cast line throws
            // NullReferenceException instead of failing an assertion.
            return (T)typeof(LauncherWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        [Fact]
        public void PreviewShowsTheFinishedStateAndTheTabsChangeThePanel()
        {
            using (LauncherWindow window = new LauncherWindow(true))
            {
                // Show makes the controls visible, and Button.PerformClick does nothing on a
                // control that cannot be selected.
                window.Show();
                Label notes = Field<Label>(window, "notes");
                Assert.True(Field<GoldButton>(window, "play").Enabled);
                Assert.Equal(100, Field<UpdateBar>(window, "overall").Value);
                Assert.Equal("Cập nhật hoàn tất. Bấm Vào game để bắt đầu!", Field<Label>(window, "status").Text);
                string welcome = notes.Text;
                // The first tab must bring back the same text the window opened with.
                window.Controls.OfType<Button>().Single(b => b.Text == "THÔNG BÁO").PerformClick();
                Assert.Equal(welcome, notes.Text);
                window.Controls.OfType<Button>().Single(b => b.Text == "HƯỚNG DẪN").PerformClick();
                Assert.StartsWith("1. Chờ launcher", notes.Text);
                window.Controls.OfType<Button>().Single(b => b.Text == "LIÊN KẾT").PerformClick();
                Assert.StartsWith("Liên kết Đăng ký", notes.Text);
                window.Close();
            }
        }
    }
}
