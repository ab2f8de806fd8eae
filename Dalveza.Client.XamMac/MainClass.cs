/*
 * Declares the static entry point Main, which receives the command-line arguments and has an empty
 * body.
 */
using Eto.Forms;
using Eto.Mac.Forms;

namespace Dalveza.Client.XamMac
{
	static class MainClass
	{
		static void Main(string[] args)
		{
		}
	}
}
