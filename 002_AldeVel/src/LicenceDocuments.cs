using System.IO;
using System.Text;

namespace AldeVel
{
    /// <summary>The licence documents of the components the helper is built from, kept beside the portable app; a document a user has changed is left alone.</summary>
    internal static class LicenceDocuments
    {
        private const string WinioLicence = "The MIT License (MIT)\r\n\r\nCopyright (c) 2015 Microsoft\r\n\r\nPermission is hereby granted, free of charge, to any person obtaining a copy\r\nof this software and associated documentation files (the \"Software\"), to deal\r\nin the Software without restriction, including without limitation the rights\r\nto use, copy, modify, merge, publish, distribute, sublicense, and/or sell\r\ncopies of the Software, and to permit persons to whom the Software is\r\nfurnished to do so, subject to the following conditions:\r\n\r\nThe above copyright notice and this permission notice shall be included in all\r\ncopies or substantial portions of the Software.\r\n\r\nTHE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR\r\nIMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY,\r\nFITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE\r\nAUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER\r\nLIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM,\r\nOUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE\r\nSOFTWARE.\r\n";
        private const string Notices = "AldeVel third-party notices\r\n\r\nAldeVel includes the following component. Its licence is in the licenses folder.\r\n\r\ngithub.com/Microsoft/go-winio v0.6.2 - MIT License - licenses/github.com__Microsoft__go-winio@v0.6.2/LICENSE\r\n";

        internal static void Ensure(string app)
        {
            Write(Path.Combine(app, "licenses", "github.com__Microsoft__go-winio@v0.6.2", "LICENSE"), WinioLicence);
            Write(Path.Combine(app, "THIRD-PARTY-NOTICES.txt"), Notices);
        }

        private static void Write(string path, string contents)
        {
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents, new UTF8Encoding(false));
        }
    }
}
