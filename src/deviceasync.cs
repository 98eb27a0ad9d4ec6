/*
 * Extends the device contract with control-message and reset operations, each returning a bool
 * result.
 */
using System;

namespace libraryusb.libclass
{
	public interface deviceasync : idevices, IDisposable
	{
		bool SendControlMessageAsync(byte requestType, byte request, ushort value, ushort index, byte[] data);

		bool ResetAsync();
	}
}
