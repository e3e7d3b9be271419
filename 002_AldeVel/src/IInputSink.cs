using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Media;
using System.Security;

namespace AldeVel
{
	public interface IInputSink
	{
		bool Available { get; }
		void Move(Point normalized);
		void Button(int button, bool down);
		void Wheel(int delta);
		void Key(int key, bool down);
	}
}
