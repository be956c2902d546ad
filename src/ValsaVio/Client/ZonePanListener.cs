/*
 * Lets the user drag the camera between zones while a zone view is shown. Once a drag passes a
 * small distance threshold, the first pan event locks the drag to one axis and makes the
 * neighbouring zone in the drag direction visible. Later pan events move the camera only along
 * that axis. On release, the listener either commits a move to the next zone through
 * ZoneView.GoLeft/GoRight/GoUp/GoDown or snaps back to the active view. _direction is the only
 * state shared between the pan and release handlers, and it is reset to None after each release.
 */
using System;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Util;

namespace ValsaVio.Client
{
    /// <summary>
    /// Attached to a single ZoneNode; it acts only while that node's ZoneView back-reference is
    /// set, i.e. while a ZoneView is showing that node.
    /// </summary>
    class ZonePanListener : PPanEventHandler
    {
        private enum NavigationDirection
        {
            None,
            Up,
            Down,
            Left,
            Right,
            Vertical,
            Horizontal
        } ;

        /// <summary>
        /// Stays None until the first pan event after a drag starts, then holds Vertical or
        /// Horizontal until the mouse is released.
        /// </summary>
        private ZonePanListener.NavigationDirection _direction =  NavigationDirection.None;
        private ZoneNode _zoneNode;
        private PCamera _camera;
        ValsaVioControl _clientControl;
        internal ValsaVioControl clientControl { get { return _clientControl; } }

        internal ZonePanListener(ValsaVioControl clientControl, ZoneNode zoneNode)
        {
            _clientControl = clientControl;
            _zoneNode = zoneNode;
            _camera = clientControl.Camera;
        }

        protected override bool ShouldStartDragInteraction(PInputEventArgs e)
        {
            // A drag begins only once the pointer is at least 15 canvas units from where it was
            // pressed, so short taps never reach Pan.
            return (PUtil.DistanceBetweenPoints(this.MousePressedCanvasPoint, e.CanvasPosition)>=15);
        }

        protected override void Pan(PInputEventArgs e)
        {
            if (_zoneNode.ZoneView != null) // else not in zone view
            {
                // The axis is chosen only on the first pan event of a drag. If |dy| equals |dx|,
                // neither branch matches, so _direction stays None, nothing moves, and the next
                // pan event tries again.
                if (_direction == ZonePanListener.NavigationDirection.None)
                {
                    int zoneNum = -1;
                    // Example: pressed at (100,100), now at (104,130): |dy|=30 > |dx|=4, so the
                    // drag is locked to Vertical.
                    if (Math.Abs(this.MousePressedCanvasPoint.Y - e.CanvasPosition.Y) >
                        Math.Abs(this.MousePressedCanvasPoint.X - e.CanvasPosition.X))
                    {
                        _direction = NavigationDirection.Vertical;
                        if (this.MousePressedCanvasPoint.Y < e.CanvasPosition.Y)
                        {
                            // Dragging downward (press Y above current Y) pulls in the zone one
                            // grid row above, which is ZoneNum minus the column count.
                            zoneNum = _zoneNode.ZoneNum - clientControl.ZoomSpaceZoneCols;
                        }
                        else
                        {
                            zoneNum = _zoneNode.ZoneNum + clientControl.ZoomSpaceZoneCols;
                        }
                    }
                    else if (Math.Abs(this.MousePressedCanvasPoint.Y - e.CanvasPosition.Y) <
                        Math.Abs(this.MousePressedCanvasPoint.X - e.CanvasPosition.X))
                    {
                        _direction = NavigationDirection.Horizontal;
                        if (this.MousePressedCanvasPoint.X < e.CanvasPosition.X)
                        {
                            // At the left edge zoneNum stays -1, so the range check below skips it
                            // and no neighbour is shown.
                            if (!_zoneNode.ZoneView.AtLeftEdgeZone)
                            {
                                zoneNum = _zoneNode.ZoneNum - 1;
                            }
                        }
                        else
                        {
                            if(!_zoneNode.ZoneView.AtRightEdgeZone)
                            {
                                zoneNum = _zoneNode.ZoneNum + 1;
                            }
                        } 
                    }
                    // Zone numbers run from 1 to cols*rows. This rejects the -1 left by edge cases
                    // and any vertical neighbour off the grid, e.g. ZoneNum 2 minus 3 columns =
                    // -1.
                    if(zoneNum>=1
                        && zoneNum<= clientControl.ZoomSpaceZoneCols*clientControl.ZoomSpaceZoneRows)
                    {
                        ZoneNode zn = clientControl.GetZoneNode(zoneNum);
                        ClientUtil.SetVisibleAndPickable(zn, true);
                    }
                }
                // Only the delta on the locked axis is applied, so the view slides strictly
                // horizontally or vertically.
                if (_direction == NavigationDirection.Vertical)
                {
                    _camera.TranslateViewBy(0, e.Delta.Height);
                }
                else if (_direction == NavigationDirection.Horizontal)
                {
                    float prevView = _camera.ViewOffset.X;

                    _camera.TranslateViewBy(e.Delta.Width,0);
                }
            }
        }

        public override void OnMouseUp(object sender, PInputEventArgs e)
        {
            // While a transition is running, releases only clear the axis lock and are passed to
            // the base handler.
            if ( clientControl.InTransition == true )
            {
                _direction = NavigationDirection.None;
                base.OnMouseUp(sender, e);
                return;
            }

            if (_zoneNode.ZoneView != null)
            {
                // Dragging is true only if ShouldStartDragInteraction passed. A plain click skips
                // all of this and only resets the axis lock.
                if (Dragging)
                {
                    int id1;

                    if (_direction == NavigationDirection.Horizontal)
                    {
                        // The drag must cover more than a sixth of the camera extent on its axis
                        // to commit. With a 240-wide camera, a 41-unit horizontal drag moves to
                        // the next zone, but a 40-unit drag pops back.
                        if (Math.Abs(this.MousePressedCanvasPoint.X - e.CanvasPosition.X)
                            > (_camera.Bounds.Width/6))
                        {
                            // Dragging leftward (press X right of release X) moves to the zone on
                            // the right, matching how the content slid during Pan.
                            if (this.MousePressedCanvasPoint.X > e.CanvasPosition.X)
                            {
                                _zoneNode.ZoneView.GoRight(true, false);
                            }
                            else
                            {
                                _zoneNode.ZoneView.GoLeft(true, false);
                            }
                        }
                        else
                        { // Pop Back
                            // Pop back re-runs Go on the current zone view with the active view as
                            // the previous view, re-centring the camera on the current zone.
                            if (clientControl.ActiveZoneView != null)
                            {
                                id1 = clientControl.ActiveZoneView.zoneNode.ZoneNum;
                                _zoneNode.ZoneView.Go(clientControl.ActiveView);
                            }
                        }
                    }
                    else if (_direction == NavigationDirection.Vertical)
                    {
                        if (Math.Abs(this.MousePressedCanvasPoint.Y - e.CanvasPosition.Y)
                           > (_camera.Bounds.Height/6))
                        {
                            if (this.MousePressedCanvasPoint.Y > e.CanvasPosition.Y)
                            {
                                _zoneNode.ZoneView.GoDown(true, false);
                            }
                            else
                            {
                                _zoneNode.ZoneView.GoUp(true, false);
                            }
                        }
                        else
                        { // Pop Back
                            if (clientControl.ActiveZoneView != null)
                            {
                                id1 = clientControl.ActiveZoneView.zoneNode.ZoneNum;
                                _zoneNode.ZoneView.Go(clientControl.ActiveView);
                            }
                        }
                    }
                    else if ( clientControl.ActiveZoneView != null ) // Pop Back
                    {
                        id1 = clientControl.ActiveZoneView.zoneNode.ZoneNum;
                        _zoneNode.ZoneView.Go(clientControl.ActiveView);
                    }
                }

                // Reset here so the next drag picks a fresh axis in Pan.
                _direction = NavigationDirection.None;
            }
            base.OnMouseUp(sender, e);
        }
    }
}
