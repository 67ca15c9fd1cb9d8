using System;
using System.IO;
using Xunit;

namespace AILink1.Tests
{
    // One class, so that the tests run one at a time: INVENTOR_DOCUMENT belongs to the whole process.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and never
        /// sees another test's outputs.
        /// </summary>
        private string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProgramTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        // Runs the program in a fresh AppDomain, as its static fields keep one run's state.
        private int Run(string document, string text)
        {
            string path = null;
            if (document != null)
            {
                path = Path.Combine(m_Folder, document);
                File.WriteAllText(path, text);
            }
            Environment.SetEnvironmentVariable("INVENTOR_DOCUMENT", path);
            AppDomain domain = AppDomain.CreateDomain("AILink1");
            try
            {
                return domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AILink1.exe"), new[] { Path.Combine(m_Folder, "part") });
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private string Output(string name)
        {
            return File.ReadAllText(Path.Combine(m_Folder, name));
        }

        [Fact]
        public void ExportsEachVisibleOccurrenceAloneWithItsStyle()
        {
            // Indentation sets the parent: Gear sits under Gearbox, and Pin under the invisible
            // Hidden. Pin is still expected as part4.stl, while Cover and Hidden are skipped,
            // which gives 4.
            int count = Run("a.iam",
                "Frame:1;1;40 40 40;200 10 10;0 0 0;255 255 255;1;0.25\n" +
                "Cover:1;0;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n" +
                "Gearbox:1;1;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n" +
                "  Gear:1;1;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n" +
                "Hidden:1;0;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n" +
                "  Pin:1;1;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n");

            Assert.Equal(4, count);
            Assert.Equal("solid Frame:1\nendsolid Frame:1\n", Output("part1.stl"));
            Assert.Equal("solid Gearbox:1\nendsolid Gearbox:1\n", Output("part2.stl"));
            Assert.Equal("solid Gear:1\nendsolid Gear:1\n", Output("part3.stl"));
            Assert.Equal("solid Pin:1\nendsolid Pin:1\n", Output("part4.stl"));
            Assert.False(File.Exists(Path.Combine(m_Folder, "part5.stl")));
            // Opacity and reflectivity are written with six decimals, so 0.25 becomes 0.250000.
            Assert.Equal("#NAME=Frame:1\r\n#ACOLOR=40 40 40\r\n#DCOLOR=200 10 10\r\n#ECOLOR=0 0 0\r\n" +
                "#SCOLOR=255 255 255\r\n#OPACITY=1.000000\r\n#REFLECT=0.250000\r\n", Output("part1.inf"));
            Assert.Equal("Pin:1:1:0.750000", Output("part.out"));
        }

        [Fact]
        public void StopsWhenTheStopFileIsThere()
        {
            // An empty stop file is enough to make the program return -3 before it writes any STL.
            File.WriteAllText(Path.Combine(m_Folder, "part.stp"), "");

            Assert.Equal(-3, Run("a.iam", "Frame:1;1;1 1 1;1 1 1;1 1 1;1 1 1;1;0\n"));
            Assert.Empty(Directory.GetFiles(m_Folder, "*.stl"));
        }

        [Fact]
        public void ReportsNoInventorAndNoAssembly()
        {
            Assert.Equal(-1, Run(null, ""));
            Assert.Equal(":-1:0", Output("part.out"));
            // A file that is not .iam becomes a plain part document, and the program answers it
            // with -2.
            Assert.Equal(-2, Run("a.ipt", ""));
            Assert.Equal(":-2:0", Output("part.out"));
        }
    }
}
