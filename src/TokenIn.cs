/*
 * Base type for coin-in devices, which TW131 extends.
 */
namespace io.api
{
	public class TokenIn : Device
	{
		public new bool Enabled { get => base.Enabled; set => base.Enabled = value; }
		public virtual string Check()
		{
			return "virtual";
		}
	}
}
