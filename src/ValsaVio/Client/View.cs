using System.Windows.Forms;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    using GARREREN.LORRILIO.PocketPiccolo;
    using GARREREN.LORRILIO.PocketPiccolo.Activities;

    /// <summary>
    /// Base class for the entire class hierarchy of views used in
    /// this application.
    /// </summary>
    internal abstract class View
    {
        /// <summary>
        /// Back reference to ValsaVio client control.
        /// </summary>
        internal ValsaVioControl clientControl;

		/// <summary>
		/// The view that was active before Go or Return. Its canvases are unloaded when the
		/// transition finishes.
		/// </summary>
		private View _prevView;
		
		
        /// <summary>
        /// Create an instance of this view.
        /// </summary>
        /// <param name="clientControl">the parent ValsaVio client contorl</param>
        internal View(ValsaVioControl clientControl)
        {
            this.clientControl = clientControl;
        }

		internal abstract void DeactivateCanvases();

		internal abstract void ActivateCanvases();
		
		internal abstract void UnloadCanvases();
		
		internal abstract void LoadCanvases();

        /// <summary>
        /// Render a new "Go" view. This view is visited when the user
        /// requests a new view after using the 0-Menu.
        /// </summary>
        internal virtual void Go(View prevView)
        {
        	// This view's canvases are loaded before the previous view's are deactivated. The
        	// previous view's are unloaded only in GoActivityFinished.
        	_prevView = prevView;
        
        	LoadCanvases();
        	
        	if (_prevView != null) _prevView.DeactivateCanvases();
        }

        /// <summary>
        /// Ends the transition. Clearing InTransition lets click handlers act again instead of
        /// queueing.
        /// </summary>
        internal virtual void GoActivityFinished(PActivity activity)
        {
        	if (_prevView != null) _prevView.UnloadCanvases();
        	
        	ActivateCanvases();
        	
        	clientControl.InTransition = false;
        }

        /// <summary>
        /// The screen dimensions have changed, proceed to update the layout
        /// of the UI to be correct for given screen size.
        /// </summary>
        internal virtual void ScreenDimensionsUpdated()
        {
        }

        /// <summary>
        /// Something has occurred to indicate a update to the 
        /// camera frame buffer. Many views do not need this information
        /// since they are simply UI exercises. Those views that do need
        /// to have knowledge of the underlying camera (e.g., when scanning
        /// barcodes), this call shoud be overriden.
        /// </summary>
        internal virtual void UpdateCamera()
        {
        }
		
		/// <summary>
		/// Find a suitable function to transition "closing" the current
		/// view.
		/// 
		/// The Leave pair of events mirrors the Go pair of events in that
		/// it allows the containing view an opportunity to launch an animation
		/// to transition of the current (leaving) view to a new state, data 
		/// structures are updated, and then once the animation completes, the 
		/// LeaveActivityFinished is called. 
		/// </summary>
		internal virtual void Leave()
		{
		}

		/// <summary>
		/// Pops this view, then passes it to the newly active view's Return as its previous view,
		/// so that view unloads this one. A null client control or active view is only logged.
		/// </summary>
		internal virtual void LeaveActivityFinished(PActivity activity)
		{
			if (clientControl != null)
			{
				clientControl.PopViewImpl();
				
				if (clientControl.ActiveView != null)
				{
					clientControl.ActiveView.Return(this);
				}
				else LOG.INFO("BUG: LeaveActivityFinished called with a null ActiveView");
			}
			else LOG.INFO("BUG: LeaveActivityFinished called with a null clientControl");
		}
		
		/// <summary>
		/// Mirrors Go for a view that becomes active again after another view leaves.
		/// </summary>
		internal virtual void Return(View prevView)
		{
			_prevView = prevView;
		
        	LoadCanvases();
        	
        	if (_prevView != null) _prevView.DeactivateCanvases();
		}
		
		internal virtual void ReturnActivityFinished(PActivity activity)
		{
        	if (_prevView != null) _prevView.UnloadCanvases();
        	
        	ActivateCanvases();
        	
        	clientControl.InTransition = false;
		}
		
		internal View PrevView { get { return _prevView; } }
		
		/// <summary>
		/// Process key presses for non-hardware buttons. The key codes
		/// are passed in from the operating system.
		/// </summary>
		internal virtual void KeyDown(Keys key)
		{
		
		}
		
		/// <summary>
		/// The hardware keyboard allow for a full complement of hotkeys
		/// to be declared and mapped into script runtime.
		/// </summary>
		internal virtual void HotKeyDown(int key)
		{
		
		}
    }
}
