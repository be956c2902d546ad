using GARREREN.LORRILIO.PocketPiccolo;

namespace ValsaVio.Client
{
	/// <summary>
	/// Contains zommspace views.
	/// </summary>
	internal class ZoomSpaceLayer : PLayer, IFocusManager
	{
		private ZoomSpaceView _zoomSpaceView;
		private ValsaVioControl _clientControl;
		
		internal ValsaVioControl clientControl
		{
			get { return _clientControl; }
		}
		
		/// <summary>
		/// Initializes a new instance of the ZoomSpaceLayer class
		/// </summary>
		/// <param name="clientControl">the client control</param>
		internal ZoomSpaceLayer(ValsaVioControl clientControl)
		{
		    this._clientControl = clientControl;
            this.Tag = "zsl";
		} // end constructor

        internal ZoomSpaceView ZoomSpaceView
        {
          get { return this._zoomSpaceView; }
          set { this._zoomSpaceView = value; }
        }

        #region IFocusManger Members

        /// <summary>
        /// Maps the focused drawable to a zone number: the zero menu is zone 0 and zoom-space nodes
        /// 1 to 4 are zones 1 to 4. A drawable that matches none of them leaves the zone unchanged.
        /// </summary>
        public Drawable Focus
        {
          set
          {
              if (value == clientControl.ZeroMenu)
                _zoomSpaceView.SetZoneNum(0);
              else if (value == clientControl.GetZoomSpaceNode(1).ZoneControl)
                _zoomSpaceView.SetZoneNum(1);
              else if (value == clientControl.GetZoomSpaceNode(2).ZoneControl)
                _zoomSpaceView.SetZoneNum(2);
              else if (value == clientControl.GetZoomSpaceNode(3).ZoneControl)
                _zoomSpaceView.SetZoneNum(3);
              else if (value == clientControl.GetZoomSpaceNode(4).ZoneControl)
                _zoomSpaceView.SetZoneNum(4);
          }
          // Reverse of the setter. A negative zone number matches neither branch and yields null.
          get
          {
              if (_zoomSpaceView.activeZoneNum == 0)
                return clientControl.ZeroMenu;
              else if (_zoomSpaceView.activeZoneNum >= 1)
                return clientControl.GetZoomSpaceNode(_zoomSpaceView.activeZoneNum).ZoneControl;
              return null;
          }
        }

        #endregion
    }
	
	/// <summary>
	/// Contains zone views.
	/// </summary>
	internal class ZoneLayer : PLayer
	{
		    /// <summary>
		/// Initializes a new instance of the ZoneLayer class
		/// </summary>
		public ZoneLayer() : base()
		{
		} // end constructor
	} // end class ZoneLayer
	
	/// <summary>
	/// Contains full-screen views.
	/// </summary>
	internal class FullLayer : PLayer
	{
	    /// <summary>
		/// Initializes a new instance of the FullLayer class
		/// </summary>
        public FullLayer()
            : base()
		{
		} // end constructor
	} // end class FullLayer
    

} // end namespace
