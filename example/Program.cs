// The start: does a page script's part. It creates a LinkHandler, calls the public method named by its
// first argument with the other arguments, prints the value returned and exits 0 on True.
using System;
using System.Linq;
using System.Reflection;
using Velrinia.Application.DownloadAcceleratorManager.Stubs;

namespace Velrinia.Application.DownloadAcceleratorManager.Example
{
	static class Program
	{
		static int Main(String[] args)
		{
			LinkHandler handler = new LinkHandler();
			MethodInfo method = typeof(LinkHandler).GetMethod(args[0]);
			String[] values = args.Skip(1).ToArray();
			ParameterInfo[] declared = method.GetParameters();
			Object[] parameters = values;
			if (declared.Length == 1 && declared[0].ParameterType == typeof(String[]))
				parameters = new Object[]{values};
			else if (declared.Length == 1 && declared[0].ParameterType == typeof(Object))
				parameters = new Object[]{ScriptArray.create(values)};
			Object result = method.Invoke(handler, parameters);
			Console.WriteLine(result);
			return true.Equals(result) ? 0 : 1;
		}
	}
}
