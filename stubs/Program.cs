// Stand-in for the download manager daman.exe and the media grabber mgrabber.exe, whole programs outside
// this project that LinkHandler starts. Built as both: it prints the name it was started under and its
// arguments, and after "/d FILE" the links file it was handed.
using System;
using System.IO;
using System.Reflection;

namespace Velrinia.Application.DownloadAcceleratorManager.Stubs
{
	static class Program
	{
		static void Main(String[] args)
		{
			Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started: " + String.Join(" ", args));
			if (args.Length == 2 && args[0] == "/d")
				Console.WriteLine(File.Exists(args[1]) ? File.ReadAllText(args[1]) : args[1] + " is missing");
		}
	}
}
