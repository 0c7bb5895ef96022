/*
 * Stand-in for the XR board's mboot bootloader, as a program:
 * MbootDevice.exe <serial port> <flash file>
 * serves the port until it is stopped.
 */
using System;

namespace Stubs
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("usage: MbootDevice.exe <serial port> <flash file>");
				return 2;
			}
			Console.WriteLine("[MbootDevice]: serving " + args[0] + ", flash in " + args[1]);
			new MbootDevice(args[0], args[1]).Run();
			return 0;
		}
	}
}
