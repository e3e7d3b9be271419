using AldeVel.Access;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace AldeVel
{
	internal static class BuildIdentity
	{
		internal const string EngineHash = "996380ab84c8b06f3f8db405854fc605ff7419b4480217381410c2a9137992c6";
	}
}
