/*
 * Unit tests for parsing catalogue XML into models, marks and their contents, for the chkdev
 * filtering of drivers and UWP apps, and for model and mark equality. The parsing tests build
 * small documents in memory through load instead of reading Data.xml. The chkdev tests run against
 * whichever chkdev2 program is found on PATH, and one of them puts its own stub first on PATH for
 * the length of that test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelroTix.Tests
{
    public class DataReaderTests
    {
        /// <summary>
        /// Minimal content every mark here needs: one OS with one language, and no drivers.
        /// </summary>
        const string windows = "<Windows><OS name='W'><Language name='L' link='http://127.0.0.1/l.zip'/></OS></Windows><Drivers/>";

        /// <summary>
        /// Wraps the given marks in a single model and the given apps in the Applications element,
        /// so each test writes only the part it checks.
        /// </summary>
        static DataReader load(string marks, string apps = "")
        {
            var reader = new DataReader();
            reader.Load(new StringReader("<Root><Models><Model name='FZ-55' id='55' img='model.png'>" + marks + "</Model></Models><Applications>" + apps + "</Applications></Root>"));
            return reader;
        }

        [Fact]
        public void MarkNumberIsTheTextInTheParenthesis()
        {
            // The expected values show that the number is the text inside the name's parentheses,
            // and that a name without them gives its first three characters. The last assert
            // checks that each language points back to the OS that holds it.
            var marks = load("<Mark name='Unit (MK2)'>" + windows + "</Mark><Mark name='Unit (MK12)'>" + windows + "</Mark><Mark name='Plain'>" + windows + "</Mark>").models[0].marks;
            Assert.Equal(new[] { "MK2", "MK12", "Pla" }, marks.Select(mark => mark.number));
            Assert.Same(marks[0].operatingSystems[0], marks[0].operatingSystems[0].languages[0].parentOS);
        }

        [Fact]
        public void MissingUpdatesStayNullAndCommentsAreSkipped()
        {
            // Comments are placed at every level to check that the reader skips them instead of
            // treating them as elements.
            var reader = load("<!-- c --><Mark name='A (MK1)'><Windows><!-- c --><OS name='W'><!-- c --><Language name='L' link='x'/></OS></Windows>"
                + "<Drivers><!-- c --><Driver name='D' link='d.zip'/></Drivers><EC version='2' link='ec.exe'/></Mark>",
                "<!-- c --><UWP name='U' link='u.zip'/>");
            var mark = reader.models[0].marks.Single();
            // Only an EC update is listed, so BIOS, EC key and buttons stay null and users of a
            // mark must test for them; entries without chkdev get null.
            Assert.Null(mark.latestBIOS);
            Assert.Equal("2", mark.latestEC.version);
            Assert.Null(mark.ECKey);
            Assert.Null(mark.buttons);
            Assert.Null(mark.drivers.Single().chkdev);
            Assert.Single(mark.operatingSystems.Single().languages);
            Assert.Null(reader.apps.Single().chkdev);
        }

        [Fact]
        public void PathIsPresetOnlyWithADefault()
        {
            // The four functions cover no child element, a Path without default, a Path with a
            // default, and a child other than Path.
            var functions = load("<Mark name='A (MK1)'>" + windows + "<Buttons><Button name='A1' overview='overview.png' close='closeup.png' reg='HKCU:\\K'>"
                + "<Function description='Off' regname='F' type='REG_DWORD' value='0'/>"
                + "<Function description='App' regname='F' type='REG_DWORD' value='5'><Path regname='P' type='REG_SZ'/></Function>"
                + "<Function description='Cam' regname='F' type='REG_DWORD' value='5'><Path regname='P' type='REG_SZ' default='C:\\cam.exe'/></Function>"
                + "<Function description='Odd' regname='F' type='REG_DWORD' value='5'><Other/></Function>"
                + "</Button></Buttons></Mark>").models[0].marks[0].buttons[0].functions;
            Assert.All(functions, function => Assert.Equal("HKCU:\\K", function.registrylocation));
            // child is set for any child element, but application only for a Path; it is preset
            // exactly when a default is given, and then holds that default as its path.
            Assert.False(functions[0].child);
            Assert.Null(functions[0].application);
            Assert.True(functions[1].child);
            Assert.False(functions[1].application.is_preset);
            Assert.Null(functions[1].application.path);
            Assert.True(functions[2].application.is_preset);
            Assert.Equal("C:\\cam.exe", functions[2].application.path);
            Assert.True(functions[3].child);
            Assert.Null(functions[3].application);
        }
    }

    public class IsSupportedTests
    {
        /// <summary>
        /// Builds a mark whose only content is a parent model with the given name, for the T
        /// entries below.
        /// </summary>
        static Mark mark(string model)
        {
            return new Mark { parentModel = new Model { name = model } };
        }

        [Fact]
        public void WithoutChkdevEverythingIsSupported()
        {
            // A null chkdev means no check at all, even for a model name without a dash.
            Assert.True(new Driver().isSupported());
            Assert.True(new UWPApp().isSupported(mark("no dash")));
        }

        [Fact]
        public void AnyListedIdOfSeveralIsEnough()
        {
            // Entries are split on commas, with or without a following space, and one entry found
            // present is enough; which ids count as present depends on the chkdev2 found on PATH.
            Assert.True(new Driver { chkdev = @"USB\VID_0000&PID_0000, PCI\VEN_8086&DEV_A370" }.isSupported());
            Assert.True(new UWPApp { chkdev = @"USB\VID_0000&PID_0000,ACPI\BCR0001" }.isSupported(mark("FZ-55")));
            Assert.False(new Driver { chkdev = @"USB\VID_0000&PID_0000,PCI\VEN_8086" }.isSupported());
            Assert.False(new UWPApp { chkdev = @"USB\VID_0000&PID_0000" }.isSupported(mark("FZ-55")));
        }

        [Fact]
        public void TEntriesMatchTheModelNumber()
        {
            // Entries starting with T are checked against the model name: TG2 matches FZ-G2, while
            // T40 matches neither model.
            Assert.True(new UWPApp { chkdev = "T40,TG2" }.isSupported(mark("FZ-G2")));
            Assert.False(new UWPApp { chkdev = "T40" }.isSupported(mark("FZ-55")));
        }

        [Fact]
        public void ExitCodeOneCountsAndOthersDoNot()
        {
            // A temporary folder holds a shell script named chkdev2.exe that exits with the last
            // part of its second argument as the code, so an entry of 3 makes the call exit 3.
            var tool = Path.Combine(Path.GetTempPath(), "chkdev-exit-" + Guid.NewGuid());
            Directory.CreateDirectory(tool);
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                File.WriteAllText(Path.Combine(tool, "chkdev2.exe"), "#!/bin/sh\nexit $(basename \"$2\")\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(tool, "chkdev2.exe")).WaitForExit();
                // Prepending the folder makes this stub the chkdev2 that is found; PATH and the
                // folder are restored in finally so later tests see the usual program.
                Environment.SetEnvironmentVariable("PATH", tool + ":" + path);
                // Only exit code 1 counts as present: 1 alone and 1 after 3 pass, while 2 and 3
                // fail.
                Assert.True(new Driver { chkdev = "1" }.isSupported());
                Assert.True(new UWPApp { chkdev = "3,1" }.isSupported(mark("FZ-55")));
                Assert.False(new Driver { chkdev = "2,3" }.isSupported());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(tool, true);
            }
        }
    }

    public class EqualityTests
    {
        [Fact]
        public void ModelsAreEqualByIdAndMarksByModelAndNumber()
        {
            // Models compare by id only, marks by their model's id and their number; names are
            // ignored in both, and a model never equals null.
            var model = new Model { id = "55", name = "FZ-55" };
            Assert.Equal(model, new Model { id = "55", name = "other" });
            Assert.NotEqual(model, new Model { id = "G2", name = "FZ-55" });
            Assert.False(model.Equals(null));
            var mark = new Mark { parentModel = model, number = "MK1", name = "A (MK1)" };
            Assert.Equal(mark, new Mark { parentModel = new Model { id = "55" }, number = "MK1", name = "B" });
            Assert.NotEqual(mark, new Mark { parentModel = new Model { id = "G2" }, number = "MK1" });
            Assert.NotEqual(mark, new Mark { parentModel = model, number = "MK2" });
        }
    }
}
