/*
 * Declares the plain Device subtype that NDR derives from.
 */
namespace io.api
{
	public class NoteOut : Device
	{
	}
}
