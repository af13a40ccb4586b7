// Stand-in for a page script's array, which LinkHandler.handleLinks reads through IDispatch on Windows.
// There is no COM here: this makes an object whose public properties are "length" and "0", "1", ...,
// which DispatchHelpers reads by name with Type.InvokeMember.
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Velrinia.Application.DownloadAcceleratorManager.Stubs
{
	static class ScriptArray
	{
		public static Object create(String[] values)
		{
			AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ScriptArray"), AssemblyBuilderAccess.Run);
			TypeBuilder type = assembly.DefineDynamicModule("ScriptArray").DefineType("ScriptArray", TypeAttributes.Public);
			ILGenerator il = defineProperty(type, "length", typeof(Int32));
			il.Emit(OpCodes.Ldc_I4, values.Length);
			il.Emit(OpCodes.Ret);
			for (int i=0; i<values.Length; i++)
			{
				il = defineProperty(type, i.ToString(), typeof(Object));
				il.Emit(OpCodes.Ldstr, values[i]);
				il.Emit(OpCodes.Ret);
			}
			return Activator.CreateInstance(type.CreateType());
		}

		private static ILGenerator defineProperty(TypeBuilder type, String name, Type valueType)
		{
			MethodBuilder getter = type.DefineMethod("get_" + name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, valueType, Type.EmptyTypes);
			type.DefineProperty(name, PropertyAttributes.None, valueType, null).SetGetMethod(getter);
			return getter.GetILGenerator();
		}
	}
}
