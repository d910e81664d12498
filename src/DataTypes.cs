/*
 * Holds the hardware catalogue: models with their marks, and per mark the Windows downloads,
 * drivers, firmware and application buttons, plus a list of optional UWP apps. DataReader.Load
 * reads one XML document, takes the first Models and the first Applications element, and fills the
 * models and apps arrays, which are only populated after Load has run. Child objects point back at
 * their owners: every Mark gets its parentModel and every OSLanguage gets its parentOS. Driver and
 * UWPApp support checks run the external chkdev2.exe once per listed device id, and button images
 * are read from an images folder relative to the working directory.
 */
namespace BelroTix {
    /**
    A single function that can be mapped to a single or more registry values
    A function may carry an application path that is written to the registry
    */
    public class Function {
        /// <summary>
        /// Set from the Function element's description attribute by LoadModel; ToString returns it,
        /// so lists and combo boxes show this text.
        /// </summary>
        public string function { get; set; }
        public string link { get; set; }
        public PathReg application { get; set; }
        public string regname { get; set; }
        public string type { get; set; }
        public string value { get; set; }
        public string registry { get; set; }
        /// <summary>
        /// Set to true whenever the Function element has any child node, even if that child turns
        /// out not to be a Path element and application stays null.
        /// </summary>
        public bool child { get; set; }
        /// <summary>
        /// Copied from the enclosing Button element's reg attribute, so every function of one
        /// button carries the same location.
        /// </summary>
        public string registrylocation { get; set; }
        /// <summary>
        /// Built only when the first child of a Function element is a Path element; path and
        /// is_preset are set only if that element has a default attribute, otherwise path stays
        /// null and is_preset false.
        /// </summary>
        public class PathReg {
            public bool is_preset;
            public string pathreg;
            public string pathtype;
            public string path;
        }
        public override string ToString() {
            return this.function;
        }
    }

    /**
    Definition of an Application Button
    Each button has an overview image and a closeup image.
    The functions of an AppButton include their registry locations.
    */
    public class AppButton {
        public string name { get; set; }
        public System.Drawing.Image overview { get; set; }
        public System.Drawing.Image closeup { get; set; }
        public Function[] functions { get; set; }
        public System.Windows.Forms.Button browseButton { get; set; }
        public System.Windows.Forms.ComboBox dropDown { get; set; }
        public override string ToString() {
            return this.name;
        }
    }

    /**
    Class to represent the latest BIOS
    */
    public class BIOS {
        //Latest upgradable BIOS version
        public string version { get; set; }

        //Download link
        public string link { get; set; }

        public override string ToString() {
            return version;
        }
    }

    /**
    Class to represent the latest EC
    */
    public class EC {
        //Latest upgradable EC version
        public string version { get; set; }

        //Download link
        public string link { get; set; }

        public override string ToString() {
            return version;
        }
    }

    /**
    Class to represent any required drivers
    */
    public class Driver {
        //Driver name
        public string name { get; set; }

        //Download link
        public string link { get; set; }

        //Comma-separated device ids checked with chkdev2
        public string chkdev { get; set; }

        /// <summary>
        /// A null chkdev means no device restriction and returns true. Otherwise each
        /// comma-separated id is trimmed and passed to chkdev2.exe /GetDevice in a hidden process;
        /// the first id whose process exits with code 0 or 1 returns true without checking the
        /// rest, and false comes only after every id has been tried.
        /// </summary>
        public bool isSupported() {
            if (this.chkdev == null) {
                return true;
            }
            var split = chkdev.Split(',');
            foreach (var device in split) {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = "chkdev2.exe";
                startInfo.Arguments = "/GetDevice \"" + device.Trim() + "\"";
                startInfo.RedirectStandardOutput = true;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (System.Diagnostics.Process p = new System.Diagnostics.Process()) {
                    p.StartInfo = startInfo;
                    p.Start();
                    // The output is read to the end before WaitForExit so the child cannot stall
                    // on a full redirected pipe; the text itself is not used, only the exit code
                    // matters.
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Any other exit code falls through to the next id in the list.
                    if (p.ExitCode == 0 || p.ExitCode == 1)
                        return true;
                }
            }
            return false;
        }
    }


    /**
    Class to represent an optional UWP application
    */
    public class UWPApp {
        //Application name
        public string name { get; set; }

        //Download link
        public string link { get; set; }

        //chkdev id
        public string chkdev { get; set; }

        /// <summary>
        /// Entries starting with T are matched against the selected mark's model name instead of
        /// running chkdev2: the part after T must equal the second dash-separated piece of the
        /// name, so "T5" matches a model named "AB-5". A model name with no dash throws here. The T
        /// test runs on the untrimmed entry, so " T5" after a comma with a space goes to the
        /// chkdev2 branch instead.
        /// </summary>
        public bool isSupported(Mark selected) {
            if (this.chkdev == null) {
                return true;
            }
            var split = chkdev.Split(',');
            foreach (var device in split) {
                if (device.StartsWith("T")) {
                    if (selected.parentModel.name.Split('-')[1].Equals(device.Substring(1))) {
                        return true;
                    }
                }
                else {
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                    startInfo.FileName = "chkdev2.exe";
                    startInfo.Arguments = "/GetDevice \"" + device.Trim() + "\"";
                    startInfo.RedirectStandardOutput = true;
                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    startInfo.UseShellExecute = false;
                    using (System.Diagnostics.Process p = new System.Diagnostics.Process()) {
                        p.StartInfo = startInfo;
                        p.Start();
                        var output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        if (p.ExitCode == 0 || p.ExitCode == 1)
                            return true;
                    }
                }
            }
            return false;
        }

        public override string ToString() {
            return this.name;
        }
    }

    /**
    Windows language definition
    */
    public class OSLanguage {
        public string language { get; set; }
        public string link { get; set; }
        /// <summary>
        /// Set by LoadOS to the OS that lists this language, so a selected language leads back to
        /// its OS.
        /// </summary>
        public OS parentOS { get; set; }
        public override string ToString() {
            return this.language;
        }
    }

    /**
    Windows OS definition
    */
    public class OS {
        public string name { get; set; }
        public OSLanguage[] languages { get; set; }
        public override string ToString() {
            return this.name;
        }
    }

    /**
    MK-model definition
    Contains:
        - overview & closeup icons of application buttons
    */
    public class Mark {
        public string name { get; set; }
        public string number { get; set; }
        public Model parentModel { get; set; }
        public OS[] operatingSystems { get; set; }
        public Driver[] drivers { get; set; }
        public BIOS latestBIOS { get; set; }
        public EC latestEC { get; set; }
        public EC ECKey { get; set; }
        public AppButton[] buttons { get; set; }

        /// <summary>
        /// Two marks are equal when their parent models are equal (same id) and their mark numbers
        /// match; a null parentModel or number on the other mark throws instead of returning false.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj) return true;
            if(obj == null || typeof(Mark) != obj.GetType()) return false;
            Mark other = (Mark) obj;
            return other.parentModel.Equals(this.parentModel) && other.number.Equals(this.number);
        }
        public override string ToString() {
            return this.name;
        }
    }

    /**
    Model definition with its marks
    */
    public class Model {
        public string name { get; set; }
        public string id { get; set; }
        public string img { get; set; }
        public Mark[] marks { get; set; }
        public AppButton[] buttons { get; set; }

        /// <summary>
        /// Equality rests on the id attribute alone, so two models with the same id but different
        /// names or marks compare equal.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj) return true;
            if(obj == null || typeof(Model) != obj.GetType()) return false;
            Model other = (Model) obj;
            return other.id.Equals(this.id);
        }

        public override string ToString() {
            return this.name;
        }
    }

    /**
    Class to handle XML parsing
    */
    public class DataReader {
        public Model[] models { get; set; }

        public UWPApp[] apps { get; set; }

        /// <summary>
        /// Returns true only for element nodes whose name matches exactly (case-sensitive);
        /// comments, text and other node kinds are skipped by every loader.
        /// </summary>
        public bool CheckElement(System.Xml.XmlNode node, string name) {
            if (node.NodeType != System.Xml.XmlNodeType.Element)
                return false;
            if (node.Name != name) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The mark must have a Windows child element; if it is missing the indexer yields null and
        /// this throws. Each OS needs a name attribute and each Language needs name and link
        /// attributes, or the Value access throws.
        /// </summary>
        public OS[] LoadOS(System.Xml.XmlNode markNode) {
            var result = new System.Collections.Generic.List<OS>();
            for (var child = markNode["Windows"].FirstChild; child != null; child = child.NextSibling) {
                if (CheckElement(child, "OS")) {
                    OS os = new OS();
                    var name = child.Attributes["name"].Value;
                    os.name = name;
                    var languagelist = new System.Collections.Generic.List<OSLanguage>();
                    for (var child2 = child.FirstChild; child2 != null; child2 = child2.NextSibling) {
                        if (CheckElement(child2, "Language")) {
                            OSLanguage osLang = new OSLanguage();
                            var languageName = child2.Attributes["name"].Value;
                            var languageLink = child2.Attributes["link"].Value;
                            osLang.language = languageName;
                            osLang.link = languageLink;
                            osLang.parentOS = os;
                            languagelist.Add(osLang);
                        }
                    }
                    os.languages = languagelist.ToArray();
                    result.Add(os);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// As with Windows, a missing Drivers element throws; name and link are required on each
        /// Driver, and chkdev is optional and left null when absent.
        /// </summary>
        public Driver[] LoadDrivers(System.Xml.XmlNode markNode) {
            var result = new System.Collections.Generic.List<Driver>();
            for (var child = markNode["Drivers"].FirstChild; child != null; child = child.NextSibling) {
                if (CheckElement(child, "Driver")) {
                    Driver driver = new Driver();
                    driver.name = child.Attributes["name"].Value;
                    driver.link = child.Attributes["link"].Value;
                    if (child.Attributes["chkdev"] != null) driver.chkdev = child.Attributes["chkdev"].Value;
                    else driver.chkdev = null;
                    result.Add(driver);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The name, id and img attributes are required. Each Mark child becomes a Mark whose
        /// parentModel is this model, and the marks array is assigned only after all of them are
        /// built.
        /// </summary>
        public Model LoadModel(System.Xml.XmlNode modelNode) {
            var name = modelNode.Attributes["name"].Value;
            var id = modelNode.Attributes["id"].Value;
            var img = modelNode.Attributes["img"].Value;
            Model result = new Model();
            result.name = name;
            result.id = id;
            result.img = img;

            var marklist = new System.Collections.Generic.List<Mark>();
            for (var child = modelNode.FirstChild; child != null; child = child.NextSibling) {
                if (CheckElement(child, "Mark")) {
                    var markName = child.Attributes["name"].Value;
                    int startIndex = markName.IndexOf("(MK");
                    // The mark number is the text after "(" in "(MK" up to ")", so "Unit (MK2)"
                    // gives "MK2" and "Unit (MK12)" gives "MK12". Without "(MK" the first three
                    // characters of the name are taken; a name shorter than three characters then
                    // throws.
                    string markNum = startIndex < 0 ? markName.Substring(0, 3) : markName.Substring(startIndex + 1).Split(')')[0];
                    Mark mark = new Mark();
                    mark.name = markName;
                    mark.number = markNum;
                    mark.parentModel = result;
                    mark.operatingSystems = LoadOS(child);
                    mark.drivers = LoadDrivers(child);
                    // BIOS, EC and ECKey elements are optional; when one is absent the matching
                    // property stays null. ECKey reuses the EC type and reads the same version and
                    // link attributes.
                    if (child["BIOS"] != null) {
                        var bios = child["BIOS"];
                        BIOS biosInfo = new BIOS();
                        biosInfo.version = bios.Attributes["version"].Value;
                        biosInfo.link = bios.Attributes["link"].Value;
                        mark.latestBIOS = biosInfo;
                    }
                    if (child["EC"] != null) {
                        var ec = child["EC"];
                        EC ecInfo = new EC();
                        ecInfo.version = ec.Attributes["version"].Value;
                        ecInfo.link = ec.Attributes["link"].Value;
                        mark.latestEC = ecInfo;
                    }
                    if (child["ECKey"] != null) {
                        var ec = child["ECKey"];
                        EC ecInfo = new EC();
                        ecInfo.version = ec.Attributes["version"].Value;
                        ecInfo.link = ec.Attributes["link"].Value;
                        mark.ECKey = ecInfo;
                    }
                    //Load application buttons
                    if (child["Buttons"] != null) {
                        // Only a Buttons element leads to a buttons array; a mark without one
                        // keeps buttons null.
                        var buttonNode = child["Buttons"].FirstChild;
                        var buttonlist = new System.Collections.Generic.List<AppButton>();
                        for (; buttonNode != null; buttonNode = buttonNode.NextSibling) {
                            if (CheckElement(buttonNode, "Button")) {
                                AppButton button = new AppButton();
                                button.name = buttonNode.Attributes["name"].Value;
                                // Both images are loaded eagerly while parsing, so a missing file
                                // throws and aborts the whole load; Image.FromFile keeps the file
                                // open until the image is disposed.
                                button.overview = System.Drawing.Image.FromFile(System.IO.Path.Combine("images", buttonNode.Attributes["overview"].Value));
                                button.closeup = System.Drawing.Image.FromFile(System.IO.Path.Combine("images", buttonNode.Attributes["close"].Value));
                                // Functions are the direct children of the Button element; each
                                // needs description, regname, type and value attributes.
                                var functionNodes = buttonNode.FirstChild;
                                var functionlist = new System.Collections.Generic.List<Function>();
                                for (; functionNodes != null; functionNodes = functionNodes.NextSibling) {
                                    if (CheckElement(functionNodes, "Function")) {
                                        Function function = new Function();
                                        function.function = functionNodes.Attributes["description"].Value;
                                        function.regname = functionNodes.Attributes["regname"].Value;
                                        function.type = functionNodes.Attributes["type"].Value;
                                        function.value = functionNodes.Attributes["value"].Value;
                                        function.registrylocation = buttonNode.Attributes["reg"].Value;
                                        if(functionNodes.HasChildNodes) {
                                            function.child = true;
                                            // Only the first child is examined. Whitespace is
                                            // dropped on load, so this is normally the first
                                            // element, but a leading comment makes CheckElement
                                            // fail and application becomes null while child stays
                                            // true.
                                            var pathNode = functionNodes.FirstChild;
                                            if(CheckElement(pathNode, "Path")) {
                                                function.application = new Function.PathReg();
                                                function.application.pathreg = pathNode.Attributes["regname"].Value;
                                                function.application.pathtype = pathNode.Attributes["type"].Value;
                                                // Without a default attribute the PathReg keeps a
                                                // null path and is_preset false.
                                                if(pathNode.Attributes["default"] != null){
                                                    function.application.path = pathNode.Attributes["default"].Value;
                                                    function.application.is_preset = true;
                                                }
                                            }
                                            else {
                                                function.application = null;
                                            }
                                        }
                                        else function.application = null;
                                        functionlist.Add(function);
                                    }
                                }
                                button.functions = functionlist.ToArray();
                                buttonlist.Add(button);
                            }
                        }
                        mark.buttons = buttonlist.ToArray();
                    }
                    marklist.Add(mark);
                }
            }
            result.marks = marklist.ToArray();
            return result;
        }

        /// <summary>
        /// Collects every Model element directly under the given node and replaces the models
        /// array; elements with other names are ignored.
        /// </summary>
        public void LoadModels(System.Xml.XmlNode modelsNode) {
            var modellist = new System.Collections.Generic.List<Model>();
            for (var child = modelsNode.FirstChild; child != null; child = child.NextSibling) {
                if (CheckElement(child, "Model")) {
                    var model = LoadModel(child);
                    modellist.Add(model);
                }
            }
            models = modellist.ToArray();
        }

        /// <summary>
        /// Builds one UWPApp per UWP element directly under the node, with name and link required
        /// and chkdev optional, and replaces the apps array.
        /// </summary>
        public void LoadUWP(System.Xml.XmlNode applicationsNode) {
            var applist = new System.Collections.Generic.List<UWPApp>();
            for (var child = applicationsNode.FirstChild; child != null; child = child.NextSibling) {
                if (CheckElement(child, "UWP")) {
                    UWPApp uwp = new UWPApp();
                    var name = child.Attributes["name"].Value;
                    var link = child.Attributes["link"].Value;
                    string chkdev;
                    if (child.Attributes["chkdev"] != null) chkdev = child.Attributes["chkdev"].Value;
                    else chkdev = null;
                    uwp.name = name;
                    uwp.link = link;
                    uwp.chkdev = chkdev;
                    applist.Add(uwp);
                }
            }
            apps = applist.ToArray();
        }

        public void Load(System.IO.TextReader reader) {
            // XmlResolver is null so external resources such as DTDs are not fetched while
            // loading.
            var doc = new System.Xml.XmlDataDocument() { PreserveWhitespace = false, XmlResolver = null };
            doc.Load(reader);
            // Only the first Models and first Applications elements are used; if either is missing
            // the indexer gives null and the loader called with it throws.
            var modelsNode = doc.GetElementsByTagName("Models")[0];
            var applicationsNode = doc.GetElementsByTagName("Applications")[0];
            // Models load before apps, so an exception while reading models leaves apps unset.
            LoadModels(modelsNode);
            LoadUWP(applicationsNode);
        }
    }

    public class DownloadLink {
        public string folder { get; set; }
        public string name { get; set; }
        public string link { get; set; }
    }

    public class UWPFolder {
        public string installer_prefix { get; set; }
        public string application { get; set; }
        public string license { get; set; }
        /// <summary>
        /// The list is not created by the class; it stays null until a caller assigns one.
        /// </summary>
        public System.Collections.Generic.List<string> dependencies { get; set; }
    }
}
