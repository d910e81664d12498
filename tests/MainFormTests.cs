/*
 * Tests that the form reads the real Data.xml into its model and mark lists, and that choosing a
 * mark fills the dependent combo boxes, check tables and button rows. texts lists a table's check
 * box captions in order.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroTix.Tests
{
    public class MainFormTests
    {
        static string[] texts(Control table)
        {
            return table.Controls.OfType<CheckBox>().Select(check => check.Text).ToArray();
        }

        [Fact]
        public void CatalogueLoadsIntoTheModelList()
        {
            using (var form = new MainForm())
            {
                Assert.Equal(new[] { "FZ-55", "FZ-G2", "FZ-40", "CF-33" }, form.modelBox.Items.Cast<Model>().Select(model => model.name));
                form.modelBox.SelectedIndex = 3;
                // Choosing the fourth model refills the marks and loads its picture.
                Assert.Equal(new[] { "CF-33[G/J/K/R/S/X/1/2/3] (MK2)", "CF-33[T/U/4/5] (MK3)" }, form.markBox.Items.Cast<Mark>().Select(mark => mark.name));
                Assert.NotNull(form.modelPicture.Image);
            }
        }

        [Fact]
        public void ChoosingAMarkFillsItsChoicesFilteredThroughChkdev2()
        {
            using (var form = new MainForm())
            {
                // The constructor already shows the first mark, so moving away and back runs
                // showMark a second time; the lists below then also show that a refill replaces
                // the old controls instead of adding to them.
                form.markBox.SelectedIndex = 1;
                form.markBox.SelectedIndex = 0;
                Assert.Equal(new[] { "Windows 10 Pro", "Windows 11 Pro" }, form.osBox.Items.Cast<OS>().Select(os => os.name));
                Assert.Equal(new[] { "English", "German" }, form.languageBox.Items.Cast<OSLanguage>().Select(language => language.language));
                Assert.Equal("English", ((OSLanguage)form.languageBox.SelectedItem).language);
                // The second OS offers only English, so the language list follows the OS
                // selection.
                form.osBox.SelectedIndex = 1;
                Assert.Equal(new[] { "English" }, form.languageBox.Items.Cast<OSLanguage>().Select(language => language.language));

                // Select All comes first in each table, followed only by the items that pass their
                // chkdev check.
                Assert.Equal(new[] { "Select All", "Chipset", "Windows Driver Pack", "Audio" }, texts(form.driversTbl));
                Assert.Equal(new[] { "Select All", "BIOS V1.10L10", "EC V2.00L12", "EC Key V1.00" }, texts(form.BIOSTbl));
                Assert.Equal(new[] { "Select All", "Camera App", "Tablet Tool 55", "Barcode Reader" }, texts(form.UWPTbl));
                Assert.IsType<Driver>(form.driversTbl.Controls[1].Tag);
                ((CheckBox)form.UWPTbl.Controls[0]).Checked = true;
                Assert.All(form.UWPTbl.Controls.OfType<CheckBox>(), check => Assert.True(check.Checked));

                var buttons = ((Mark)form.markBox.SelectedItem).buttons;
                // One combo box per button, each filled with that button's functions; the first
                // starts on Disabled with Browse off.
                Assert.Equal(new[] { 4, 3 }, form.btnTbl.Controls.OfType<ComboBox>().Select(box => box.Items.Count));
                Assert.Same(buttons[0].dropDown, form.btnTbl.Controls.OfType<ComboBox>().First());
                Assert.Equal("Disabled", buttons[0].dropDown.Text);
                Assert.False(buttons[0].browseButton.Enabled);
                // Function 2 has a user-settable application and function 3 does not.
                buttons[0].dropDown.SelectedIndex = 2;
                Assert.True(buttons[0].browseButton.Enabled);
                buttons[0].dropDown.SelectedIndex = 3;
                Assert.False(buttons[0].browseButton.Enabled);
                Assert.Same(buttons[0].closeup, form.btnTbl.Controls.OfType<PictureBox>().First().Image);
                // The form must be shown for focus to move, and DoEvents lets the Enter handler
                // run.
                form.Show();
                buttons[1].dropDown.Focus();
                Application.DoEvents();
                Assert.Same(buttons[1].overview, form.overviewPicture.Image);
            }
        }
    }
}
