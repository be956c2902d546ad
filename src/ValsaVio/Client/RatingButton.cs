/*
 * Rating menu button that tells its RatingMenu which id was clicked. The type is fixed at
 * construction, and the inappropriate type keeps its given size during layout.
 */
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;

namespace ValsaVio.Client
{
	internal class RatingButton : Button
	{
		private int _id;
		private ButtonType _type;
		private ZZBitmap _focusedBmp;
		private ZZBitmap _restBmp;
		private float _width;
		private float _height;
		private RatingMenu _ratingMenu;

		internal RatingButton( ButtonType type, float width, float height, RatingMenu ratingMenu ):
			base( ButtonType.simple )
		{
			// Buttons built by size get id -1, which is what they report when clicked.
			_id = -1;
			_type = type;
			_width = width;
			_height = height;
			_ratingMenu = ratingMenu;
		}

		// custom constructor for rate content buttons
		internal RatingButton( int id, ButtonType type, ZZBitmap focusedBmp, ZZBitmap restBmp, RatingMenu ratingMenu ):
			base( ButtonType.simple, focusedBmp, focusedBmp, restBmp )
		{
			_id = id;
			_type = type;
			_focusedBmp = focusedBmp;
			_restBmp = restBmp;
			_ratingMenu = ratingMenu;
		}

		public override bool OnClick()
		{
			bool ret = base.OnClick();
			// The menu is told only when the base click returns true.
			if (ret)
				_ratingMenu.ButtonClicked(_id);
			return ret;
		}

		public override void LayoutChildren()
		{
			if (_type == ButtonType.ratingInappropriate)
			{
				// force bounds here - otherwise it reverts to default bitmap bounds
				this.SetBounds( this.X, this.Y, _width, _height );
			}
			else
			{
				base.LayoutChildren();
			}
		}

		public override ButtonType type
		{
			get
			{
				return _type;
			}
			// Assignments are ignored, so the type chosen at construction always stands.
			set
			{
				// do nothing: type set at construction time
			}
		}

		public int ID
		{
			get
			{
				return _id;
			}
		}
	}
}
