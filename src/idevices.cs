/*
 * Declares a disposable device contract for connecting and for reading and writing byte buffers,
 * mostly addressed by offset and length.
 */
using System;

namespace libraryusb.libclass
{
	public interface idevices : IDisposable
	{
		bool connect();

		int readint(byte[] buff, int offset, int len);

		byte[] Read(byte[] buff, int offset, int len);

		byte[] readcustom(int len);

		bool WriteAsync(byte[] buff, int offset, int len);

		int write(byte[] buff, int offset, int len);
	}
}
