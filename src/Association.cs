/*
 * Declares an empty Pfsobj subclass with only a parameterless constructor.
 */
namespace PfsCtrl
{
	public class Association : Pfsobj
		{
		public Association () 
			{
			}
		}
	}
