/*
 * Displays a ZZBitmap as a drawable node. Paint asks the bitmap for a copy scaled to the node's
 * rounded size, draws it with one colour keyed out, and adds a focus frame when the node is
 * focused. The bitmap can be set directly or come from a storage node chosen by storePath. Bind
 * hooks the node's onChange only while boundToStore is true, and it always loads a non-null node's
 * current value once. The ZZBitmap setter writes changes back to the bound node and
 * node_OnChangeEvent reads them in, with _localEventsEnabled cleared during each hand-off so a
 * change does not bounce between the two; bounds follow the bitmap size according to boundsMode.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	/// <summary>
	/// Image
	/// </summary>
	[ScriptExport()]
    public class Image : Drawable
	{
        /////////////////////////////////////////////////
        // Public Interface 
        /////////////////////////////////////////////////
        
        #region Constructors

        // The constructors turn the store binding on and size the image to its bitmap.
        public Image()
        {
            // Setting auto through the overridden property sizes the node to 0 by 0, since no
            // bitmap exists yet; enabling local events lets the bitmap and a bound store keep each
            // other in step.
            boundsMode = BoundsMode.auto;
            _localEventsEnabled = true;
        }

        /// <summary>
        /// this() runs first, so the bitmap is assigned in auto mode and the node takes its size;
        /// with no bound node, nothing is written to a store.
        /// </summary>
        internal Image(ZZBitmap bitmap) : this()
        {
            ZZBitmap = bitmap;
        }

        /// <summary>
        /// _store has to be set before storePath, whose setter requires it. With boundToStore still
        /// false, Bind leaves the node unsubscribed but loads its current value once.
        /// </summary>
        internal Image(IStorageNode store, string storePath) : this()
        {
            _store = store;
            this.storePath = storePath;
        }

        #endregion

        #region Static properties

        /// <summary>
        /// Focus frame pens shared by every Image: two black rings are drawn outside two white
        /// ones.
        /// </summary>
        static private System.Drawing.Pen focusPen1 = new System.Drawing.Pen(Color.FromArgb(0, 0, 0));
        static private Pen focusPen2 = new System.Drawing.Pen(Color.FromArgb(255, 255, 255));

        #endregion

        #region Publicly accessible properties

        /// <summary>
        /// Passed to ZZBitmap.GetBitmap on every paint; a change repaints and raises OnChange.
        /// </summary>
        [ScriptExport()]
        public int scaleMode
        {
            get { return _scaleMode; }
            set 
            {
                _scaleMode = value;
                InvalidatePaint(); 
                OnChange(); 
            }
        }

        /// <summary>
        /// Re-derives the size at once: auto and autoWidth take the bitmap width, auto and
        /// autoHeight take its height, and each is 0 with no bitmap; manual keeps the current size.
        /// Example: switching a 50-by-50 node holding a 32-by-20 bitmap to autoHeight gives 50 by
        /// 20.
        /// </summary>
        public override BoundsMode boundsMode
        {
            get { return base.boundsMode; }
            set
            {
                base.boundsMode = value;

                if (BoundsMode.auto == value || BoundsMode.autoWidth == value) 
                    if (null == _zzbitmap) base.Width = 0; else base.Width = _zzbitmap.Width;
                if (BoundsMode.auto == value || BoundsMode.autoHeight == value)
                    if (null == _zzbitmap) base.Height = 0; else base.Height = _zzbitmap.Height;
            }
        }

        #endregion

        #region Interface to define image guts

        /// <summary>
        /// Indirect reference to a ZZBitmap
        /// </summary>
        [ScriptExport()]
        public string storePath 
        {
            get { return _storePath; }
            set 
            { 
                // Only an Image built with a store can be given a path. A null path unbinds, and
                // any other path resolves a node under that store and binds it with store-to-image
                // propagation.
                CONSTRAINT.REQUIRE(null != _store, "Can't set storePath because Image store is null");
                
                _storePath =  value;  
                
                if (null == value) Bind(null, BindPropogation.None);
                else Bind(_store.getNode(value), BindPropogation.OnStoreChange);
            }
        }

        [ScriptExport()]
        public bool boundToStore
        {
            get { return _boundToStore; }
            set
            {
                // An unchanged value is skipped so the handler is not added twice. Turning the
                // flag on rebinds the same node and subscribes; turning it off makes Bind remove
                // the handler and set propagation to None.
                if (value != _boundToStore)
                {
                    _boundToStore = value;
                    Bind(_boundStorageNode, BindPropogation.OnStoreChange);
                }
            }
        }

        /// <summary>
        /// Indirect reference to a ZZBitmap
        /// </summary>
        internal ZZBitmap ZZBitmap
        {
            get { return _zzbitmap; }
            set
            {
                _zzbitmap = value;

                // A null bitmap shrinks the node to 0 by 0 at its current position whatever the
                // bounds mode; in manual mode a non-null bitmap leaves the size alone.
                if (null == _zzbitmap) SetBounds(X, Y, 0, 0);
                else switch (boundsMode)
                {
                    case BoundsMode.auto: 
                        SetBounds(X, Y, _zzbitmap.Width, _zzbitmap.Height);
                        break;
                    case BoundsMode.autoWidth:
                        SetBounds(X, Y, _zzbitmap.Width, height);
                        break;
                    case BoundsMode.autoHeight:
                        SetBounds(X, Y, width, _zzbitmap.Height);
                        break;
                    case BoundsMode.manual:
                        break;
                }

                // Transparency invalidation
                _transparencyInvalid = true;

                // Data-binding updates
                if (_localEventsEnabled && null != _boundStorageNode)
                {
                    // Clearing the flag before writing makes the node's change event, which
                    // reaches node_OnChangeEvent, return without assigning the bitmap again.
                    _localEventsEnabled = false;
                    _boundStorageNode.value = value;
                    _localEventsEnabled = true;
                }

                InvalidatePaint();
                OnChange();
            }
        }

        #endregion

        
        #region Parameters
        
        int _scaleMode;

        ZZBitmap _zzbitmap;

        IStorageNode _store; // only used to refer to child store nodes

        // storePath
        string _storePath;

        // boundToStore
        bool _boundToStore;
        /// <summary>
        /// The constructors set _localEventsEnabled; it is cleared only while a change is being
        /// passed on, so one sync does not echo back.
        /// </summary>
        IStorageNode _boundStorageNode;
        /// <summary>
        /// None whenever no onChange handler is attached; Bind reads it to decide whether an old
        /// handler must be removed.
        /// </summary>
        BindPropogation _propogation;
        bool _localEventsEnabled;

        // Transparent color
        Point _transparentColorIndex;
        Color _transparentColor;
        bool _useTransparency;
        /// <summary>
        /// Set when the bitmap or the transparent index changes and cleared by Paint after
        /// recomputing, so the key colour is read from the freshly scaled bitmap.
        /// </summary>
        bool _transparencyInvalid;

        #endregion

        /// <summary>
        /// The index is checked against the scaled bitmap, so it is in scaled pixels, and an index
        /// outside it turns keying off. Because the index defaults to (0, 0), any non-empty bitmap
        /// has its top-left pixel's colour keyed out unless another index is set.
        /// </summary>
        private void UpdateTransparency(Bitmap bitmap)
        {
            if (null != bitmap &&
                (0 <= _transparentColorIndex.X && _transparentColorIndex.X < bitmap.Width) &&
                (0 <= _transparentColorIndex.Y && _transparentColorIndex.Y < bitmap.Height))
            {
                // Valid transparent color
                _useTransparency = true;
                _transparentColor = bitmap.GetPixel(_transparentColorIndex.X, _transparentColorIndex.Y);
            }
            else
            {
                // Invalid transparent color
                _useTransparency = false;
            }
        }

        /// <summary>
        /// The pixel at (x, y) of the bitmap gives the colour drawn transparent.
        /// </summary>
        public void setTransparentIndex(int x, int y)
        {
            // Takes effect on the next paint, which rereads the pixel.
            _transparentColorIndex = new Point(x, y);
            _transparencyInvalid = true;
            InvalidatePaint();
        }

        #region Interface to internal data binding

        /// <summary>
        /// Sets the key colour directly; if a recompute is still pending, the next Paint overwrites
        /// it from the transparent index. When useTransparency is false, the stored colour is left
        /// as it was.
        /// </summary>
        internal void SetTransparentColor(bool useTransparency, Color transparentColor)
        {
            _useTransparency = useTransparency;
            if (_useTransparency)
                _transparentColor = transparentColor;
        }

        #endregion

        #region Overriden Nodes methods

        /// <summary>
        /// Repaints so the focus frame is drawn or erased.
        /// </summary>
        public override void OnFocusGained()
        {
            base.OnFocusGained();
            InvalidatePaint();
        }

        public override void OnFocusLost()
        {
            base.OnFocusLost();
            InvalidatePaint();
        }
        #endregion

        #region Painting

        protected override void Paint(PPaintContext paintContext)
        {
            if (null != _zzbitmap)
            {
                // Width and height are rounded, so a node 31.6 wide asks for a bitmap 32 wide; if
                // GetBitmap returns null, nothing is drawn.
                Bitmap scaledBitmap = _zzbitmap.GetBitmap((int)System.Math.Round(width), (int)System.Math.Round(height), _scaleMode);

                if (null != scaledBitmap)
                {
                    // Check the transparency
                    if (_transparencyInvalid) 
                    {
                        UpdateTransparency(scaledBitmap);
                        _transparencyInvalid = false;
                    } 

                    RectangleF dest = this.Bounds;
                    RectangleF source = new RectangleF(0.0f, 0.0f, scaledBitmap.Width, scaledBitmap.Height);
                    Graphics2D g = paintContext.Graphics;
                    ImageAttributes imageAttributes = null;

                    // The same colour as both low and high key makes only that exact colour
                    // transparent.
                    if (_useTransparency)
                    {
                        imageAttributes = new ImageAttributes(); 
                        imageAttributes.SetColorKey(_transparentColor, _transparentColor);
                    }

                    g.DrawImage(scaledBitmap, dest, source, imageAttributes);

                    if (focusable && hasFocus) 
                    { 
                        // The frame uses the scaled bitmap's size from the node's truncated
                        // position. Each ring is inset one pixel on every side, so a 20-wide
                        // bitmap gets rings 20, 18, 16 and 14 wide.
                        int X = (int) this.X, Y = (int) this.Y, Width = scaledBitmap.Width, Height = scaledBitmap.Height; 
                        g.DrawRectangle(focusPen1, X+0, Y+0, Width, Height); 
                        g.DrawRectangle(focusPen1, X+1, Y+1, Width-2, Height-2); 
                        g.DrawRectangle(focusPen2, X+2, Y+2, Width-4, Height-4);
                        g.DrawRectangle(focusPen2, X+3, Y+3, Width-6, Height-6); 
                    } 
                }
            }
        }
        #endregion

        #region Event Handlers for binding

        void Bind(IStorageNode node, BindPropogation propogation)
        {
            // Only store-to-image propagation is supported; any other value fails the requirement.
            CONSTRAINT.REQUIRE(propogation == BindPropogation.None || propogation == BindPropogation.OnStoreChange, "Image data binding doesn't support propogating changes from UI to store");

            // remove old handlers
            if (null != _boundStorageNode && BindPropogation.None != _propogation)
                _boundStorageNode.onChange -= new ClientEventHandler(node_OnChangeEvent);

            // Unbinding clears both node and propagation, after any old handler has been removed.
            if (null == node)
            {
                _boundStorageNode = null;
                _propogation = BindPropogation.None;
                return;
            }
            
            _boundStorageNode = node;
            _propogation = propogation;
            // With boundToStore off, propagation is forced to None so a later rebind knows that no
            // handler was attached.
            if (_boundToStore)
            {
                if (propogation == BindPropogation.OnStoreChange) 
                    node.onChange += new ClientEventHandler(node_OnChangeEvent);
            }
            else _propogation = BindPropogation.None;

            // Loads the node's current value now, whether or not a handler was attached.
            node_OnChangeEvent(new ClientEventArgs(node));
        }

        void node_OnChangeEvent(ClientEventArgs e)
        {
            // A sender that is not a StorageNode is ignored; a value that is not a ZZBitmap sets
            // the bitmap to null, so the node shrinks to 0 by 0.
            StorageNode node = e.sender as StorageNode;

            if (_localEventsEnabled && null != node)
            {
                // Clearing the flag stops the ZZBitmap setter from writing the value back into the
                // node it came from.
                _localEventsEnabled = false;
                ZZBitmap = node.value as ZZBitmap;
                _localEventsEnabled = true;
            }
        }

        #endregion
	}
}
