/*
 * Checks that each view XAML file beside the test assembly loads. For four kinds and suffixes 0, 1
 * and X, each file must parse, have a WPF UserControl root, and contain an element whose x:Name is
 * OkButton. A PNG icon must also be present.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace IjChkLimit.Tests
{
    public class ViewFilesTests
    {
        [Fact]
        public void EveryViewAndTheIconLieBesideTheAssembly()
        {
            XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // The test output folder, where IjChkLimit.dll is built; the runner shadow-copies the assembly itself.
            string folderPath = AppDomain.CurrentDomain.BaseDirectory;

            foreach (string kind in new[] { "Subsc", "Mente", "USB-P", "Trial" })
            {
                foreach (string n in new[] { "0", "1", "X" })
                {
                    var view = XDocument.Load(Path.Combine(folderPath, $"IjCheckLimit_{kind}_{n}.xaml"));
                    Assert.Equal(wpf + "UserControl", view.Root!.Name);
                    // The element can sit at any depth, so all descendants are searched.
                    Assert.Contains(view.Descendants(), e => (string?)e.Attribute(x + "Name") == "OkButton");
                }
            }
            Assert.True(File.Exists(Path.Combine(folderPath, "ijcadicon.png")));
        }
    }
}
