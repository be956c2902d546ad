/*
 * Shows one zone of the zoom space filling the camera and moves focus among that zone's buttons or
 * to neighbouring zones. Go and Return start a camera animation centred on the zone node. Their
 * finish handlers run either when that animation ends or at once when no activity is returned;
 * they set layer and zone visibility, raise load priority for the zone's four tiles, and queue
 * caching tasks on UIWorkQueue. GoLeft/GoRight/GoUp/GoDown move focus across buttons 1–9 and 0
 * and, past the edge of that grid, call GoZone, which swaps zoneNode and runs Go again. A zone
 * node's ZoneView back-reference is set only while this view shows it, which is how
 * ZonePanListener tells whether its node is active.
 */
using System;
using System.Collections.Generic;
using GARREREN.LORRILIO.PocketPiccolo;
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using System.Windows.Forms;

namespace ValsaVio.Client
{
    class ZoneView : View
    {
        /// <summary>
        /// Records the column of the last horizontal focus move, so that moving up from button 0,
        /// or down from 0 into a new zone, lands in that column (7/8/9 or 1/2/3).
        /// </summary>
        private enum PreferredSides
        {
            Left = 0,
            Middle = 1,
            Right = 2
        }

        internal ZoneNode zoneNode;
        /// <summary>
        /// Holds the zone being left between GoZone and the next finish handler, which sets it back
        /// to null. Canvas deactivate/unload and the cache waits in Go use it to reach the old
        /// zone.
        /// </summary>
        private ZoneNode _prevZoneNode;
        private ZoomSpaceView _zoomSpaceView;

        /// <summary>
        /// Focus before the last change made by SetActiveButtonNum. A negative button number means
        /// no button has focus.
        /// </summary>
        int _prevButtonNum = -1;
        private PreferredSides _preferredSide = PreferredSides.Left;

        internal ZoneView(ValsaVioControl clientControl, ZoomSpaceView zoomSpaceView)
            : base(clientControl)
        {
            _zoomSpaceView = zoomSpaceView;
            // Starts on the zoom space view's active zone and sets that node's back-reference, so
            // its pan listener starts responding.
            this.zoneNode = clientControl.GetZoneNode(zoomSpaceView.activeZoneNum);
            this.zoneNode.ZoneView = this;
            _prevZoneNode = null;
        }

        /// <summary>
        /// The old node's back-reference is cleared before the new node's is set, so the old node's
        /// pan listener stops acting on drags. The focus button is set before Go so the new zone
        /// shows the right focus when the camera arrives.
        /// </summary>
        internal void GoZone(int newZoneNum, int newButtonNum)
        {
            _prevZoneNode = this.zoneNode;
            this.zoneNode.ZoneView = null;

            this.zoneNode = this.clientControl.GetZoneNode(newZoneNum);
            this.zoneNode.ZoneView = this;

            this.SetActiveButtonNum(newButtonNum);

            this.Go(this);
        }

        // NOTE: IF ZCL GETS MESSED UP, LOOK AT: SETVISANDPICKABLE ON EACH ZONE (9) VERSUS
        //   EXISTING ALG ON SETTING EACH LEVEL... SIGH
        internal override void Go(View prevView)
        {
            // Go(this) with no pending previous zone, or with the same zone, is treated like a
            // fresh entry by passing null upward. As a result, the ZoneView branch below runs only
            // for a real zone change made through GoZone.
            if (prevView is ZoneView && (_prevZoneNode == null || _prevZoneNode == zoneNode) ) // was either initial entry to zone mode, or went from top -> bottom in same zone (peek see top of next)
            {
                prevView = null;
            }

            base.Go(prevView);

            ClientUtil.ShowWaitCursor();

            clientControl.UpdateWaitingOnNetwork(false);

            // Coming from the zoom space view, the zoom space cache task must complete first.
            // After a zone change, the new zone is made visible and both its cache task and the
            // old zone's cache task must complete before the camera moves.
            if (prevView is ZoomSpaceView)
            {
                UIWorkQueue.Instance.EnsureTaskIsCompleted("cache_zsl");
            }
            else if (prevView is ZoneView)
            {
                ClientUtil.SetVisibleAndPickable(this.zoneNode, true);
                UIWorkQueue.Instance.EnsureTaskIsCompleted("cache_zone" + this.zoneNode.ZoneNum);
                if (_prevZoneNode != null)
                    UIWorkQueue.Instance.EnsureTaskIsCompleted("cache_zone" + _prevZoneNode.ZoneNum);
            }

            if (clientControl.Camera.Brush == null)
                clientControl.Camera.Brush = new SolidBrush(Constants.BGND_COLOR);

            // remember: center camera around actual node
            PActivity zca = clientControl.Camera.AnimateViewToCenterBounds(zoneNode.FullBounds, true, 350);

            // The animation may return no activity; then the finish handler runs at once, so the
            // cleanup below always happens.
            if (zca != null)
            {
                zca.ActivityFinished = new ActivityFinishedDelegate(this.GoActivityFinished);
                clientControl.Activities.Add(zca);
            }
            else
                GoActivityFinished(null);
        }


        /// <summary>
        /// Removes the activity and sets waiting-on-network back to true only when an animation
        /// actually ran.
        /// </summary>
        internal override void GoActivityFinished(PActivity activity)
        {
            if (activity != null)
            {
                clientControl.Activities.Remove(activity);
                clientControl.UpdateWaitingOnNetwork(true);
            }
            // CacheLoadCompleted: UpdateZoneVisibility, CacheNodeRepresentations, and setting soft keys (and e.g. hiding loading gig)
            UpdateZoneVisibilityAndPriority();
            // After a GoZone move, _prevZoneNode is still set at this point, so this call queues
            // nothing. Caching is queued only on finishes where no zone change is pending.
            CacheNodeRepresentations();
            _prevZoneNode = null;

            ClientUtil.HideWaitCursor();

            base.GoActivityFinished(activity);
        }

        internal override void UpdateCamera()
        {
            // A duration of 0 re-centres the camera on the zone node without a visible animation.
            clientControl.Camera.AnimateViewToCenterBounds(zoneNode.FullBounds, true, 0);
        }


        /// <summary>
        /// Before the zone node is cleared, the zone number is handed back to the zoom space view
        /// so it reopens on the same zone.
        /// </summary>
        internal override void Leave()
        {
            base.Leave();

            _zoomSpaceView.SetZoneNum(this.zoneNode.ZoneNum);

            zoneNode.ZoneView = null;

            ClearCachedNodeRepresentations(clientControl);

            // Tiles now load based on tile num, not zone num (zone num is transient)
            for (int q = 1; q <= 4; q++ )
            {
                // Each zone has four tiles, q = 1..4. Leaving sets each tile's load priority to 30
                // plus its tile number; for example, tile 7 gets 37. This replaces the 29 given
                // while the zone was active.
                int tileNum = ClientUtil.GetTileNumFromPos(clientControl, zoneNode.ZoneNum, q);
                string imgFilename = clientControl.GetTile(tileNum).id;
                UIWorkQueue.Instance.ChangePriority("load_" + imgFilename, 30 + tileNum ); // load as if this zone was adjacenet to our prevoius zone (priority must be representative of distance of zone to active zone)
            }

            // Leaving needs no animation, so its finish handler runs directly.
            LeaveActivityFinished(null);
        }

        internal override void Return(View prevView)
        {
            base.Return(prevView);
            ClientUtil.ShowWaitCursor();

            clientControl.UpdateWaitingOnNetwork(false);

            if (clientControl.Camera.Brush == null)
                clientControl.Camera.Brush = new SolidBrush(Constants.BGND_COLOR);

            // Same centring animation as Go, but it finishes through ReturnActivityFinished.
            PActivity zca = clientControl.Camera.AnimateViewToCenterBounds(zoneNode.FullBounds, true, 350);
            if (zca != null)
            {
                zca.ActivityFinished = new ActivityFinishedDelegate(this.ReturnActivityFinished);
                clientControl.Activities.Add(zca);
            }
            else
                ReturnActivityFinished(null);

            _prevZoneNode = null;

            // Hides the full layer and shows the zone layer with this view's zone node, looked up
            // through the zoom space node for the same zone number.
            ClientUtil.SetVisibleAndPickable(clientControl.FullLayer, false);
            ClientUtil.SetVisibleAndPickable(clientControl.ZoneLayer, true);
            ZoomSpaceNode zsn = clientControl.GetZoomSpaceNode(zoneNode.ZoneNum);
            ClientUtil.SetVisibleAndPickable(zsn.ZoneNode, true);
        }
        
        internal override void ReturnActivityFinished(PActivity activity)
        {
            if (activity != null)
                clientControl.Activities.Remove(activity);
            // Unlike GoActivityFinished, this sets waiting-on-network back to true even when no
            // animation ran.
            clientControl.UpdateWaitingOnNetwork(true);

            // CacheLoadCompleted: UpdateZoneVisibilityAndSoftKeys, CacheNodeRepresentations, and setting soft keys 
            UpdateZoneVisibilityAndPriority();
            CacheNodeRepresentations();
            _prevZoneNode = null;

            ClientUtil.HideWaitCursor();

            base.ReturnActivityFinished(activity);
        }

        /// <summary>
        /// Puts the zone layer in front of the zoom space layer and makes only the current zone
        /// visible and pickable. Every zone's buttons are refreshed along the way.
        /// </summary>
        private void UpdateZoneVisibilityAndPriority()
        {
            int numZones = clientControl.NumZones;

            ClientUtil.SetVisibleAndPickable(clientControl.ZoomSpaceLayer, false);
            ClientUtil.SetVisibleAndPickable(clientControl.ZoneLayer, true);

            // Zones are numbered from 1 to NumZones inclusive.
            for (int q = 1; q <= numZones; q++)
            {
                ZoneNode zn = clientControl.GetZoneNode(q);

                if (zn == zoneNode)
                {
                    ClientUtil.SetVisibleAndPickable(zn, true);
                }
                else
                {
                    ClientUtil.SetVisibleAndPickable(zn, false);
                }

                zn.SetButtonState();

            }

            for (int q = 1; q <= 4; q++)
            {
                int tileNum = ClientUtil.GetTileNumFromPos(clientControl, zoneNode.ZoneNum, q);
                string imgFilename = clientControl.GetTile(tileNum).id;
                UIWorkQueue.Instance.ChangePriority("load_" + imgFilename, 29); // 29 is just greater than any other zone number
            }
        }

        /// <summary>
        /// Queues a cache task at priority 100 for each of zones 1 to 4 that is neither cached nor
        /// already queued, then asks the zoom space view to cache too. This only runs when no
        /// previous zone is pending.
        /// </summary>
        internal void CacheNodeRepresentations()
        {
            if (_prevZoneNode == null)
            {
                for (int i = 1; i <= 4; i++)
                {
                    ZoneNode zn = clientControl.GetZoneNode(i);
                    string taskName = "cache_zone" + zn.ZoneNum;
                    // Task names are "cache_zone" plus the zone number. They are the same keys
                    // used by EnsureTaskIsCompleted in Go and by Bounce in the Go* methods.
                    if (!zn.RepresentationCached && !UIWorkQueue.Instance.Contains(taskName))
                        UIWorkQueue.Instance.AddTask(new CacheZoneTask(this, 100, zn, clientControl.Camera.ViewScale, taskName));
                }
                _zoomSpaceView.CacheRepresentation();
            }
        }

        /// <summary>
        /// Static so it can run without a view instance. It drops queued tasks cache_zone1..4 and
        /// clears each of those zones' cached representations, so a later CacheNodeRepresentations
        /// queues them again.
        /// </summary>
        static internal void ClearCachedNodeRepresentations(ValsaVioControl clientControl)
        {
            for (int i = 1; i <= 4; i++)
            {
                UIWorkQueue.Instance.RemoveTaskIfExists("cache_zone" + i);
                clientControl.GetZoneNode(i).ClearCachedRepresentation();
            }
        }

        internal class CacheZoneTask : ClientUtil.CacheRepresentationTask
        {
            ZoneView _zv;
            internal CacheZoneTask(ZoneView zv, int priority, GARREREN.LORRILIO.PocketPiccolo.PNode node, float scale, string name)
                : base(priority, node, scale, name)
            {
                _zv = zv;
            }

            public override void DoTask()
            {
                // Sized 5 so it can be indexed directly by zone numbers 1–4; slot 0 is never used.
                int[] currButtonNum = new int[5];
                for (int q = 1; q <= 4; q++)
                {
                    ZoneNode zn = _zv.clientControl.GetZoneNode(q);
                    currButtonNum[q] = zn.ActiveButtonNum;
                    // Focus is cleared on all four zones before the base task runs and restored in
                    // the same loop order afterwards, firing the lost/gained events so the buttons
                    // redraw.
                    zn.ActiveButtonNum = -1; // don't display softkeys while caching (getimage disrupts antialias tasks)
                    if (currButtonNum[q] >= 0)
                        zn.GetButton(currButtonNum[q]).OnFocusLost();
                }
                base.DoTask();
                for (int q = 1; q <= 4; q++)
                {
                    ZoneNode zn = _zv.clientControl.GetZoneNode(q);
                    zn.ActiveButtonNum = currButtonNum[q];
                    if (currButtonNum[q] >= 0)
                        zn.GetButton(currButtonNum[q]).OnFocusGained();
                }
            }
        }

        /// <summary>
        /// Acts on the zone being left when a zone change is pending, otherwise on the current
        /// zone; each zone has quarter canvases 1–4.
        /// </summary>
        internal override void DeactivateCanvases()
        {
            ZoneNode zn;
            if (_prevZoneNode != null)
                zn = _prevZoneNode;
            else
                zn = zoneNode;

            for (int i = 1; i <= 4; i++)
            {
                Canvas quarterCanvas = zn.GetQuarterCanvas(i);
                quarterCanvas.OnDeactivate();
            }
        }

        /// <summary>
        /// Always acts on the current zone, which after GoZone is already the new zone.
        /// </summary>
        internal override void ActivateCanvases()
        {
            for (int i = 1; i <= 4; i++)
            {
                Canvas quarterCanvas = zoneNode.GetQuarterCanvas(i);
                quarterCanvas.OnActivate();
            }
        }

        /// <summary>
        /// Uses the same choice of zone as DeactivateCanvases.
        /// </summary>
        internal override void UnloadCanvases()
        {
            ZoneNode zn;
            if (_prevZoneNode != null)
                zn = _prevZoneNode;
            else
                zn = zoneNode;

            for (int i = 1; i <= 4; i++)
            {
                Canvas quarterCanvas = zn.GetQuarterCanvas(i);
                quarterCanvas.Unload();
            }
        }

        internal override void LoadCanvases()
        {
            for (int i = 1; i <= 4; i++)
            {
                Canvas quarterCanvas = zoneNode.GetQuarterCanvas(i);
                quarterCanvas.Load();
            }
        }

        /// <summary>
        /// Does nothing when the number is unchanged, so focus events never fire twice for the same
        /// button. A negative number means no button, so no event is fired for it.
        /// </summary>
        public void SetActiveButtonNum(int buttonNum)
        {
            if (buttonNum == zoneNode.ActiveButtonNum)
                return;

            _prevButtonNum = zoneNode.ActiveButtonNum;
            zoneNode.ActiveButtonNum = buttonNum;
            if (_prevButtonNum >= 0)
                zoneNode.GetButton(_prevButtonNum).OnFocusLost();
            if (buttonNum >= 0)
                zoneNode.GetButton(buttonNum).OnFocusGained();
        }

        
        /// <summary>
        /// Buttons form a 3x3 grid numbered 1–9, with 0 below it. On a numeric keypad 7-8-9 is the
        /// top row, so NumPad7 maps to button 1 and NumPad1 to button 7.
        /// </summary>
        internal override void KeyDown( Keys key )
        {
            // Different than quad input
            int newZoneNum = this.zoneNode.ZoneNum;
            switch (key)
            {
                case Keys.D1:
                case Keys.NumPad7:
                    this.zoneNode.button1_MouseUp(this, null);
                    break;
                case Keys.D2:
                case Keys.NumPad8:
                    this.zoneNode.button2_MouseUp(this, null);
                    break;
                case Keys.D3:
                case Keys.NumPad9:
                    this.zoneNode.button3_MouseUp(this, null);
                    break;
                case Keys.D4:
                case Keys.NumPad4:
                    this.zoneNode.button4_MouseUp(this, null);
                    break;
                case Keys.D6:
                case Keys.NumPad6:
                    this.zoneNode.button6_MouseUp(this, null);
                    break;
                case Keys.D7:
                case Keys.NumPad1:
                    this.zoneNode.button7_MouseUp(this, null);
                    break;
                case Keys.D8:
                case Keys.NumPad2:
                    this.zoneNode.button8_MouseUp(this, null);
                    break;
                case Keys.D9:
                case Keys.NumPad3:
                    this.zoneNode.button9_MouseUp(this, null);
                    break;
              // Arrow keys go through the same side buttons as the digits but pass a GoEventArgs
              // built with false instead of null.
              case Keys.Left:
                    this.zoneNode.button4_MouseUp(this, new ZoneNode.GoEventArgs(false));
                    break;
                case Keys.Right:
                    this.zoneNode.button6_MouseUp(this, new ZoneNode.GoEventArgs(false));
                    break;
                case Keys.Up:
                    this.zoneNode.button2_MouseUp(this, new ZoneNode.GoEventArgs(false));
                    break;
                case Keys.Down:
                    this.zoneNode.button8_MouseUp(this, new ZoneNode.GoEventArgs(false));
                    break;
                // Enter presses whichever button currently has focus.
                case Keys.Enter:
                    GoZoneActivate();
                    break;
                case Keys.Escape:
                case Keys.D5:
                case Keys.Z:
                case Keys.NumPad5:
                    this.zoneNode.zButton_MouseUp(this, null);
                    break;
                case Keys.D0:
                case Keys.NumPad0:
                    this.zoneNode.zeroMenu_MouseUp(this, null); // home button
                    break;
            }
        }

        /// <summary>
        /// No action is taken when no button has focus (negative number).
        /// </summary>
        private void GoZoneActivate()
        {
            switch ( zoneNode.ActiveButtonNum )
            {
                case 0: zoneNode.zeroMenu_MouseUp(this, null); break;
                case 5: zoneNode.zButton_MouseUp(this, null); break;
                case 2: zoneNode.button2_MouseUp(this, null); break;
                case 4: zoneNode.button4_MouseUp(this, null); break;
                case 6: zoneNode.button6_MouseUp(this, null); break;
                case 8: zoneNode.button8_MouseUp(this, null); break;
                case 1: zoneNode.button1_MouseUp(this, null); break;
                case 3: zoneNode.button3_MouseUp(this, null); break;
                case 7: zoneNode.button7_MouseUp(this, null); break;
                case 9: zoneNode.button9_MouseUp(this, null); break;
            }
        }

        /// <summary>
        /// With fullZone set (as on a drag release), focus is ignored and the whole zone moves.
        /// Otherwise focus steps one column left and only leaves the zone from the left column or
        /// from 0. A button number outside 0–9 does nothing and only ends the transition.
        /// </summary>
        internal void GoLeft(bool fullZone, bool bounce)
        {
            bool moveToZone = false;
            if (fullZone)
                moveToZone = true;
            else
            {
                switch (zoneNode.ActiveButtonNum)
                {
                    case 2:
                    case 5:
                    case 8:
                        // _preferredSide stores the column that focus lands in: from 2/5/8 it
                        // lands in the left column, from 3/6/9 in the middle one.
                        _preferredSide = PreferredSides.Left;
                        SetActiveButtonNum(zoneNode.ActiveButtonNum - 1);
                        break;
                    case 3:
                    case 6:
                    case 9:
                        _preferredSide = PreferredSides.Middle;
                        SetActiveButtonNum(zoneNode.ActiveButtonNum - 1);
                        break;
                    case 0:
                    case 1:
                    case 4:
                    case 7:
                        _preferredSide = PreferredSides.Right;
                        moveToZone = true;
                        break;
                }
            }

            if (moveToZone)
            {
                // A locked zone is handled like an edge zone. Without bounce, Go(this) runs with
                // _prevZoneNode null, so it behaves as a fresh entry and re-centres the current
                // zone.
                if (this.AtLeftEdgeZone || clientControl.IsZoneLocked(zoneNode.ZoneNum) )
                {
                    _preferredSide = PreferredSides.Left;
                    if (bounce)
                        clientControl.Bounce(ValsaVioControl.Direction.Left, "cache_zone"+zoneNode.ZoneNum);
                    else
                        this.Go(this); // we are already at the left edge
                }
                else
                {
                    int newZoneNum = zoneNode.ZoneNum - 1;

                    ZoneNode newZone = clientControl.GetZoneNode(newZoneNum);

                    int newButtonNum = this.zoneNode.ActiveButtonNum;

                    // Focus in the left column reappears in the right column of the new zone; for
                    // example, button 4 becomes 6. Button 0 stays 0.
                    if (newButtonNum == 1 || newButtonNum == 4 || newButtonNum == 7)
                        newButtonNum += 2; // Right

                    GoZone(newZoneNum, newButtonNum);
                }
            }
            else
                clientControl.InTransition = false;
        }

        /// <summary>
        /// Mirror of GoLeft: focus steps one column right and leaves the zone only from the right
        /// column or from 0.
        /// </summary>
        internal void GoRight(bool fullZone, bool bounce)
        {
            bool moveToZone = false;
            if (fullZone)
                moveToZone = true;
            else
            {
                switch (zoneNode.ActiveButtonNum)
                {
                    case 1:
                    case 4:
                    case 7:
                        _preferredSide = PreferredSides.Middle;
                        SetActiveButtonNum(zoneNode.ActiveButtonNum + 1);
                        break;
                    case 2:
                    case 5:
                    case 8:
                        _preferredSide = PreferredSides.Right;
                        SetActiveButtonNum(zoneNode.ActiveButtonNum + 1);
                        break;
                    case 0:
                    case 3:
                    case 6:
                    case 9:
                        _preferredSide = PreferredSides.Left;
                        moveToZone = true;
                        break;
                }
            }

            if (moveToZone)
            {
                if (this.AtRightEdgeZone || clientControl.IsZoneLocked(zoneNode.ZoneNum ))
                {
                    _preferredSide = PreferredSides.Right;
                    if (bounce)
                        clientControl.Bounce(ValsaVioControl.Direction.Right, "cache_zone" + zoneNode.ZoneNum);
                    else
                        this.Go(this); // we are already at the edge
                }
                else
                {
                    int newZoneNum = zoneNode.ZoneNum + 1;

                    ZoneNode newZone = clientControl.GetZoneNode(newZoneNum);

                    int newButtonNum = this.zoneNode.ActiveButtonNum;

                    // Focus in the right column reappears in the left column of the new zone; for
                    // example, 9 becomes 7.
                    if (newButtonNum == 3 || newButtonNum == 6 || newButtonNum == 9)
                        newButtonNum -= 2; // Left

                    GoZone(newZoneNum, newButtonNum);
                }
            }
            else
                clientControl.InTransition = false;
        }


        /// <summary>
        /// Moves focus one row up (8 becomes 5) and leaves the zone only from the top row. From 0
        /// it returns to the bottom row in the preferred column.
        /// </summary>
        internal void GoUp(bool fullZone, bool bounce)
        {
            bool moveToZone = false;
            if (fullZone)
                moveToZone = true;
            else
            {
                switch (zoneNode.ActiveButtonNum)
                {
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                        SetActiveButtonNum(zoneNode.ActiveButtonNum - 3);
                        break;
                    case 1:
                    case 2:
                    case 3:
                        moveToZone = true;
                        break;
                    case 0:
                        switch (_preferredSide)
                        {
                            case PreferredSides.Left:
                                SetActiveButtonNum(7);
                                break;
                            case PreferredSides.Middle:
                                SetActiveButtonNum(8);
                                break;
                            case PreferredSides.Right:
                                SetActiveButtonNum(9);
                                break;
                        }
                        break;
                }
            }
            
            if (moveToZone)
            {
                if (this.AtTopEdgeZone || clientControl.IsZoneLocked(zoneNode.ZoneNum ))
                {
                    if(bounce)
                        clientControl.Bounce(ValsaVioControl.Direction.Up, "cache_zone" + zoneNode.ZoneNum);
                    else
                        this.Go(this); // we are already at the top edge
                }
                else
                {
                    // The zone above is one grid row back, i.e. ZoneNum minus the column count.
                    int newZoneNum = zoneNode.ZoneNum - clientControl.ZoomSpaceZoneCols;
                    
                    ZoneNode newZone = clientControl.GetZoneNode(newZoneNum);

                    int newButtonNum = this.zoneNode.ActiveButtonNum;

                    // The top row maps to the bottom row of the zone above (2 becomes 8). Button 0
                    // is not remapped.
                    if (newButtonNum == 1 || newButtonNum == 2 || newButtonNum == 3)
                        newButtonNum += 6; // Down

                    GoZone(newZoneNum, newButtonNum);
                }
            }
            else
                clientControl.InTransition = false;
        }

        /// <summary>
        /// Moves focus one row down; the bottom row moves to 0, and only 0 (or fullZone) leaves the
        /// zone.
        /// </summary>
        internal void GoDown(bool fullZone, bool bounce)
        {
            bool moveToZone = false;
            if (fullZone)
                moveToZone = true;
            else
            {
                switch (zoneNode.ActiveButtonNum)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        SetActiveButtonNum(zoneNode.ActiveButtonNum + 3);
                        break;
                    case 7:
                    case 8:
                    case 9:
                        SetActiveButtonNum(0);
                        break;
                    case 0:
                        moveToZone = true;
                        break;
                }
            }
            
            if (moveToZone)
            {
                if (this.AtBottomEdgeZone || clientControl.IsZoneLocked(zoneNode.ZoneNum ))
                {
                    if (bounce)
                        clientControl.Bounce(ValsaVioControl.Direction.Down, "cache_zone" + zoneNode.ZoneNum);
                    else
                        this.Go(this); // we are already at the bottom edge
                 }
                else
                {
                    int newZoneNum = zoneNode.ZoneNum + clientControl.ZoomSpaceZoneCols;
                    
                    ZoneNode newZone = clientControl.GetZoneNode(newZoneNum);

                    int newButtonNum = this.zoneNode.ActiveButtonNum;

                    // The bottom row maps to the top row (8 becomes 2). Button 0 enters the top
                    // row in the preferred column; for example, Right gives 3.
                    if (newButtonNum == 7 || newButtonNum == 8 || newButtonNum == 9)
                        newButtonNum -= 6; // Up
                    else if(newButtonNum == 0)
                    {
                        switch (_preferredSide)
                        {
                            case PreferredSides.Left: newButtonNum = 1; break;
                            case PreferredSides.Middle: newButtonNum = 2; break;
                            case PreferredSides.Right: newButtonNum = 3; break;
                        }
                    }

                    GoZone(newZoneNum, newButtonNum);
                }
            }
            else
                clientControl.InTransition = false;
        }

        /// <summary>
        /// With 16 tiles, zones form a 2x2 grid numbered row by row (1 2 / 3 4); with 36 tiles, a
        /// 3x3 grid (1–9). Any other tile count reports no edge in any direction.
        /// </summary>
        public bool AtLeftEdgeZone
        {
            get
            {
                switch (clientControl.NumTiles)
                {
                    case 16:
                        switch (zoneNode.ZoneNum)
                        {
                            case 1:
                            case 3:
                                return true;
                            default:
                                return false;
                        }
                    case 36:
                        switch (zoneNode.ZoneNum)
                        {
                            case 1:
                            case 4:
                            case 7:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }
        public bool AtRightEdgeZone
        {
            get
            {
                switch (clientControl.NumTiles)
                {
                    case 16:
                        switch (zoneNode.ZoneNum)
                        {
                            case 2:
                            case 4:
                                return true;
                            default:
                                return false;
                        }
                    case 36:
                        switch (zoneNode.ZoneNum)
                        {
                            case 3:
                            case 6:
                            case 9:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }
        public bool AtTopEdgeZone
        {
            get
            {
                switch (clientControl.NumTiles)
                {
                    case 16:
                        switch (zoneNode.ZoneNum)
                        {
                            case 1:
                            case 2:
                                return true;
                            default:
                                return false;
                        }
                    case 36:
                        switch (zoneNode.ZoneNum)
                        {
                            case 1:
                            case 2:
                            case 3:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }
        public bool AtBottomEdgeZone
        {
            get
            {
                switch (clientControl.NumTiles)
                {
                    case 16:
                        switch (zoneNode.ZoneNum)
                        {
                            case 3:
                            case 4:
                                return true;
                            default:
                                return false;
                        }
                    case 36:
                        switch (zoneNode.ZoneNum)
                        {
                            case 7:
                            case 8:
                            case 9:
                                return true;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }
    }
}
