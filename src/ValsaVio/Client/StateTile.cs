/*
 * Builds a placeholder tile for one of four states (empty, loading, broken or removed), each
 * drawing its images from its own tilespace in the client store. The constructor picks that
 * tilespace, then LoadTile builds the thumb, quarter and full canvases. The full canvas centres a
 * background image and, for every state but Loading, adds a button that swaps the current view for
 * the menu view. Initialize and each resize of the full canvas re-centre those elements.
 */
using System;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Client.WrappedTypes;


namespace ValsaVio.Client
{
    public class StateTile : Tile
    {
        /// <summary>
        /// Set once in the constructor; it decides the tilespace and whether the gallery button
        /// exists.
        /// </summary>
        private Type _type;
        private Image _backgroundImage;
        private Button _galleryButton;
        /// <summary>
        /// Distance of the gallery button below the top of the background image.
        /// </summary>
        private static int GALLERY_BUTTON_VERTICAL_OFFSET = 85;

        /// <summary>
        /// The base tile is named after the state, while id becomes the description path that the
        /// thumbnail lookup reads.
        /// </summary>
        internal StateTile(ValsaVioControl clientControl, string id, Type type) : base(clientControl, type.ToString(), null)
        {
            TileType = TileType.full;
            _type = type;
            switch(type)
            {
                case Type.Empty:
                    Store = ClientStore.OpenTilespace("_NoTile");
                    break;
                case Type.Loading:
                    Store = ClientStore.OpenTilespace("_LoadingTile");
                    break;
                case Type.Broken:
                    Store = ClientStore.OpenTilespace("_BrokenTile");
                    break;
                case Type.Removed:
                    Store = ClientStore.OpenTilespace("_RemovedTile");
                    break;
            }

            TileDescriptionPath = id;

            // Store must be set before this call because every canvas loads its images from it.
            // The call also creates fullCanvas and _backgroundImage, which ScreenDimensionsUpdated
            // needs.
            LoadTile();
        }

        internal enum Type
            {
                Empty, Loading, Broken, Removed
            }

        internal Type State
        {
            get
            {
                return _type;
            }
        }

        public void LoadTile()
        {
            thumbCanvas = CreateThumbCanvas();
            quarterCanvas = CreateQuarterCanvas();
            fullCanvas = CreateFullCanvas();
        }

        /// <summary>
        /// Lays the canvas out once with null args, since onResize only fires on later size
        /// changes.
        /// </summary>
        internal override void Initialize()
        {
            ScreenDimensionsUpdated(null);
        }

        protected virtual Canvas CreateThumbCanvas()
        {
            Canvas canvas = new Canvas(this, null, CanvasType.thumb);

            Image thumb = null;

            // Paths ending in ".xml" take the thumbnail from the state tilespace; other paths open
            // the tilespace named by the path itself.
            if (TileDescriptionPath.EndsWith(".xml"))
            {
                //New Tilespace Method

                thumb = new Image(Store, "ThumbTileImage");
            }
            else
            {
                //Old Method

                StorageNode node = ClientStore.Store.OpenTilespace(this.TileDescriptionPath);

                ZZBitmap thumbImage = node.getNode("store/assets/ThumbImage").value as ZZBitmap;
                // Tries "store/assets/ThumbImage", then "ThumbTileImage" in that tilespace. Only
                // if both are missing does it fall back to the state tilespace's image.
                if (thumbImage == null)
                {
                    thumbImage = node.getNode("ThumbTileImage").value as ZZBitmap;
                    if (thumbImage == null)
                    {
                        thumb = new Image(Store, "ThumbTileImage");
                    }
                }
                if (thumb == null)
                    thumb = new Image(thumbImage);
            }

            canvas.AddChild(thumb);
            
            return canvas;
        }

        protected virtual Canvas CreateQuarterCanvas()
        {
            Canvas canvas = new Canvas(this, null, CanvasType.quarter);

            canvas.AppendChildImpl(new Image(Store, "QuarterTileImage"));

            return canvas;
        }

        protected virtual Canvas CreateFullCanvas()
        {
            Canvas canvas = new Canvas(this, null, CanvasType.full);

            canvas.background = new Brush(Constants.STATE_TILE_BGND_COLOR);
            
            _backgroundImage = new Image(Store, "FullTileImage");
            canvas.AppendChildImpl(_backgroundImage);

            // Loading tiles get no button, so _galleryButton stays null and the layout code checks
            // for that.
            if (State != Type.Loading)
            {
                string path = "/UI/Common/";
                ZZBitmap restBitmap = ValsaVioControl.Store.BitmapItem(path + "launch-gallery-button-rest");
                ZZBitmap focusBitmap = ValsaVioControl.Store.BitmapItem(path + "launch-gallery-button-focus");
                _galleryButton = new Button(ButtonType.simple, restBitmap, focusBitmap, null);
                _galleryButton.onClick += new ClientEventHandler(LaunchTileGallery);
                canvas.AppendChildImpl(_galleryButton);
            }

            canvas.onResize += new ClientEventHandler(ScreenDimensionsUpdated);
            
            return canvas;
        }

        private void LaunchTileGallery(ClientEventArgs args)
        {
            // Pops the current view and ends activities before pushing a new ZeroMenuView. It then
            // moves that view's tab control to tab 1.
            _clientControl.PopView();
            _clientControl.TerminateActivities();
            ZeroMenuView view = new ZeroMenuView(_clientControl);
            _clientControl.PushView(view);
            view.Node.tabControl.MoveToTab(1);
        }

        private void ScreenDimensionsUpdated(ClientEventArgs args)
        {
            // Centres horizontally. For example, an available width of 800 and an image width of
            // 200 give x = 400 - 100 = 300.
            _backgroundImage.x = fullCanvas.availableWidth / 2 - _backgroundImage.width / 2f;
            _backgroundImage.y = 0;

            if (_galleryButton != null)
            {
                _galleryButton.x = fullCanvas.availableWidth / 2 - _galleryButton.width / 2f;
                // The button follows the image's top edge, so with y = 0 it sits at 85.
                _galleryButton.y = _backgroundImage.y + GALLERY_BUTTON_VERTICAL_OFFSET;
            }
        }
    }
}
