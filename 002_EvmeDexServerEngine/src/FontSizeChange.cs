/*
 * Holds the direction and percentage amount of one «.z» size change, kept on the parser's stack
 * and applied by ChangeFontSize.
 */
namespace EvmeDex.Server.Engine
{
	public class FontSizeChange
	{
		public enum ChangeDirection
		{
			Increase = 0,
			Decrease,
		}
		
		ChangeDirection _direction;
		int _amount;

		internal FontSizeChange(ChangeDirection direction, int amount)
		{
			_direction = direction;
			_amount = amount;	
		}

		public ChangeDirection Direction {
			get { return _direction; }
		}

		public int Amount {
			get { return _amount; }
		}

	}
}
