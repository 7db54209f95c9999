/*
 * Defines empty static and instance initialization hooks; each constructor call passes the new
 * object to InitializeInstance, and NoInlining keeps these calls from being inlined into their
 * callers.
 */
using System.Runtime.CompilerServices;
namespace OppHistory4Act.Internal
{
	internal partial class RuntimeInitializer
	{
		private static bool initialized;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitializeInstance(RuntimeInitializer instance)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RuntimeInitializer()
		{
			InitializeInstance(this);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static RuntimeInitializer()
		{
		}
	}
}
