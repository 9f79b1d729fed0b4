/*
 * Holds a boolean flag true from construction until disposal, through the given setter.
 */
using System;

namespace FenreNex.Plugin
{
	class BoolGuard : IDisposable
	{
		Action<bool> _setter;
		public BoolGuard(Action<bool> setter)
		{
			_setter = setter;
			setter(true);
		}

		public void Dispose()
		{
			_setter(false);
		}
	}
}
