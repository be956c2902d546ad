/*
 * Wraps a CreateAccountNode in the dialog view lifecycle and forwards Up, Down and Enter to it;
 * Right and every other key are ignored.
 */
using System.Windows.Forms;
using ValsaVio.Diagnostics;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

namespace ValsaVio.Client
{	
	internal class CreateAccountView : DialogViewBase
	{
		public CreateAccountView(ValsaVioControl clientControl) : base(clientControl)
		{
			_node = new CreateAccountNode(clientControl);
		}

		internal override void KeyDown(Keys key)
		{
			switch (key)
			{
				case Keys.Up:
					(_node as CreateAccountNode).MoveUp(); break;
				
				case Keys.Down:
					(_node as CreateAccountNode).MoveDown(); break;
				
				case Keys.Enter:
					(_node as CreateAccountNode).Enter(); break;
				
				case Keys.Right: break;
			}
		}
	}
}
