/*
 * Builds the window where a user picks a model, mark, Windows version and language from a
 * catalogue read from Data.xml, ticks drivers, BIOS/EC updates and UWP apps, chooses application
 * button functions and starts a kit build. Selecting in one combo box refills the next through
 * change handlers: a model fills the marks, a mark fills the operating systems, the three check
 * tables and the button rows, and an operating system fills the languages. Each check box carries
 * its data object in Tag and each button row stores its controls on its AppButton, which is how
 * buildKit hands the choices to KitBuilder.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace BelroTix
{
    public class MainForm : Form
    {
        /// <summary>
        /// Holds the parsed catalogue; showMark also reads its application list to fill the UWP
        /// table.
        /// </summary>
        private DataReader reader;
        public ComboBox modelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox markBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox osBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox languageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public PictureBox modelPicture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        public PictureBox overviewPicture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        public TableLayoutPanel driversTbl = newTable(1);
        public TableLayoutPanel BIOSTbl = newTable(1);
        public TableLayoutPanel UWPTbl = newTable(1);
        public TableLayoutPanel btnTbl = newTable(3);
        private Button buildButton = new Button { Text = "Build Kit" };
        public ProgressBar progressBar = new ProgressBar();
        public Label progressLabel = new Label { AutoSize = true, Visible = false };
        public Label completedLabel = new Label { AutoSize = true };
        public Label exitLabel = new Label { AutoSize = true, Visible = false, Text = "You may now close this window." };

        public MainForm()
        {
            Text = "BelroTix Configuration Kit Builder";
            ClientSize = new Size(1000, 750);
            place(new Label { Text = "Model", AutoSize = true }, 10, 12, 60, 20);
            place(modelBox, 80, 10, 220, 24);
            place(new Label { Text = "Mark", AutoSize = true }, 10, 47, 60, 20);
            place(markBox, 80, 45, 220, 24);
            place(new Label { Text = "Windows", AutoSize = true }, 10, 82, 60, 20);
            place(osBox, 80, 80, 220, 24);
            place(new Label { Text = "Language", AutoSize = true }, 10, 117, 60, 20);
            place(languageBox, 80, 115, 220, 24);
            place(modelPicture, 10, 155, 290, 220);
            place(group("Drivers", driversTbl), 320, 10, 320, 250);
            place(group("BIOS / EC", BIOSTbl), 320, 270, 320, 150);
            place(group("UWP Applications", UWPTbl), 320, 430, 320, 210);
            place(group("Application Buttons", btnTbl), 660, 10, 330, 400);
            place(overviewPicture, 660, 420, 330, 220);
            place(buildButton, 10, 660, 120, 30);
            place(progressBar, 140, 663, 500, 24);
            place(progressLabel, 660, 667, 330, 20);
            place(completedLabel, 10, 705, 300, 20);
            place(exitLabel, 320, 705, 400, 20);

            // The handlers are attached before the catalogue is loaded, so fill's selection of the
            // first model below cascades through showModel, showMark and the language list, and
            // the form is fully populated when the constructor returns.
            modelBox.SelectedIndexChanged += (sender, e) => showModel((Model)modelBox.SelectedItem);
            markBox.SelectedIndexChanged += (sender, e) => showMark((Mark)markBox.SelectedItem);
            osBox.SelectedIndexChanged += (sender, e) => fill(languageBox, ((OS)osBox.SelectedItem).languages);
            buildButton.Click += buildButton_Click;

            reader = new DataReader();
            // The path is relative, so Data.xml is looked up in the process's current directory,
            // as is the images folder in showModel.
            using (var data = new StreamReader("Data.xml"))
            {
                reader.Load(data);
            }
            fill(modelBox, reader.models);
        }

        /// <summary>
        /// Static so that the field initializers above can call it. AddRows growth lets a table
        /// take any number of rows, and the column count decides how added controls wrap, which is
        /// why btnTbl's three columns hold one button row each.
        /// </summary>
        private static TableLayoutPanel newTable(int columns)
        {
            return new TableLayoutPanel { ColumnCount = columns, AutoScroll = true, Dock = DockStyle.Fill, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        }

        private void place(Control control, int x, int y, int width, int height)
        {
            control.SetBounds(x, y, width, height);
            Controls.Add(control);
        }

        private static GroupBox group(string title, Control content)
        {
            var box = new GroupBox { Text = title };
            box.Controls.Add(content);
            return box;
        }

        /// <summary>
        /// Replaces the items and selects the first one, which raises SelectedIndexChanged and so
        /// drives the next level of the cascade. With an empty array the box is left without a
        /// selection and no change event fires.
        /// </summary>
        private static void fill(ComboBox box, object[] items)
        {
            box.Items.Clear();
            box.Items.AddRange(items);
            if (box.Items.Count > 0)
            {
                box.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the model's picture from the images folder and refills the marks, which in turn
        /// runs showMark for the first mark.
        /// </summary>
        private void showModel(Model model)
        {
            modelPicture.Image = Image.FromFile(Path.Combine("images", model.img));
            fill(markBox, model.marks);
        }

        /// <summary>
        /// Refills everything that depends on the mark. Only drivers that pass isSupported and apps
        /// that pass isSupported for this mark are offered, and a mark with null buttons gets an
        /// empty button table.
        /// </summary>
        private void showMark(Mark mark)
        {
            fill(osBox, mark.operatingSystems);
            fillChecks(driversTbl, mark.drivers.Where(driver => driver.isSupported()).Select(driver => new CheckBox { Text = driver.name, Tag = driver }));
            // A missing BIOS, EC or EC key becomes a null entry here and is dropped by the Where
            // below, so the table lists only the updates the mark defines.
            var updates = new[] { mark.latestBIOS == null ? null : new CheckBox { Text = "BIOS " + mark.latestBIOS.version, Tag = mark.latestBIOS },
                mark.latestEC == null ? null : new CheckBox { Text = "EC " + mark.latestEC.version, Tag = mark.latestEC },
                mark.ECKey == null ? null : new CheckBox { Text = "EC Key " + mark.ECKey.version, Tag = mark.ECKey } };
            fillChecks(BIOSTbl, updates.Where(check => check != null));
            fillChecks(UWPTbl, reader.apps.Where(app => app.isSupported(mark)).Select(app => new CheckBox { Text = app.name, Tag = app }));
            btnTbl.Controls.Clear();
            foreach (AppButton button in mark.buttons ?? new AppButton[0])
            {
                addButtonRow(button);
            }
        }

        /// <summary>
        /// Rebuilds a table with a Select All box always as its first control, followed by the
        /// given boxes; the tests tick Controls[0] to select everything.
        /// </summary>
        private void fillChecks(TableLayoutPanel table, System.Collections.Generic.IEnumerable<CheckBox> items)
        {
            table.Controls.Clear();
            var selectAll = new CheckBox { Text = "Select All", AutoSize = true };
            table.Controls.Add(selectAll);
            foreach (CheckBox check in items)
            {
                check.AutoSize = true;
                table.Controls.Add(check);
            }
            // The handler looks up the table's boxes when it fires, so it covers whatever the
            // table holds at that moment; unticking Select All also unticks every box.
            selectAll.CheckedChanged += (sender, e) =>
            {
                foreach (CheckBox check in table.Controls.OfType<CheckBox>().Where(check => check != selectAll))
                {
                    check.Checked = selectAll.Checked;
                }
            };
        }

        /// <summary>
        /// Adds one row of three controls, matching btnTbl's three columns. The drop-down and
        /// browse button are kept on the AppButton, which is where the chosen function is read back
        /// when the kit is built.
        /// </summary>
        private void addButtonRow(AppButton button)
        {
            var closeup = new PictureBox { Image = button.closeup, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(40, 40) };
            button.dropDown = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
            button.browseButton = new Button { Text = "Browse...", Width = 80 };
            // Browse is enabled only while the selected function has an application the user may
            // set.
            button.dropDown.SelectedIndexChanged += (sender, e) => button.browseButton.Enabled = isBrowsable((Function)button.dropDown.SelectedItem);
            // Focusing a row's drop-down shows that button's overview picture.
            button.dropDown.Enter += (sender, e) => overviewPicture.Image = button.overview;
            button.browseButton.Click += (sender, e) =>
            {
                // The chosen program is written onto the selected function's application, so the
                // choice travels with the catalogue object rather than with the form.
                using (var dialog = new OpenFileDialog { Filter = "Applications (*.exe)|*.exe" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        ((Function)button.dropDown.SelectedItem).application.path = dialog.FileName;
                    }
                }
            };
            fill(button.dropDown, button.functions);
            // Set explicitly because with no functions fill selects nothing and the handler above
            // never runs; isBrowsable then gets null and returns false.
            button.browseButton.Enabled = isBrowsable((Function)button.dropDown.SelectedItem);
            btnTbl.Controls.Add(closeup);
            btnTbl.Controls.Add(button.dropDown);
            btnTbl.Controls.Add(button.browseButton);
        }

        /// <summary>
        /// True only when the function has an application that is not preset; the tests show a
        /// preset application already carries its default path from the catalogue.
        /// </summary>
        private static bool isBrowsable(Function function)
        {
            return function != null && function.application != null && !function.application.is_preset;
        }

        private void buildButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    buildKit(dialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Starts a build into the given folder. The worker's handlers belong to the builder, so
        /// progress and completion reach the bar and labels passed in on the UI thread.
        /// collectLinks reads the ticked boxes' Tags and the chosen language and sizes the progress
        /// bar before startDownloads creates the kit folder, into which the button script is then
        /// written. A mark must be selected for the last call.
        /// </summary>
        public void buildKit(string folder)
        {
            completedLabel.Text = "";
            exitLabel.Visible = false;
            progressLabel.Visible = true;
            var builder = new KitBuilder(progressBar, progressLabel, completedLabel, new WebClient(), false, exitLabel);
            builder.worker = new BackgroundWorker { WorkerReportsProgress = true };
            builder.worker.DoWork += builder.worker_DoWork;
            builder.worker.ProgressChanged += builder.worker_ProgressChanged;
            builder.worker.RunWorkerCompleted += builder.worker_WorkCompleted;
            builder.collectLinks(UWPTbl, driversTbl, BIOSTbl, (OSLanguage)languageBox.SelectedItem);
            builder.startDownloads(folder);
            builder.buildAppButtonBatch(btnTbl, ((Mark)markBox.SelectedItem).name);
        }
    }
}
