/*
 * Builds a tile's on-screen scene graph from a binary ZZML file and attaches a compiled script
 * program to it. The constructor reads the whole ZZML file named by the metadata of the store's
 * "zzml" node and deserializes it. ConstructPiccoloSceneGraph then sets the tile kind and search
 * fields and turns each top-level canvas into a Canvas, while ConstructPiccoloView recursively
 * maps each ZZML node type to a drawable and fills one lower-cased ID table per canvas. Initialize
 * runs after construction: it reads the bytecode file recorded by the constructor, loads it with
 * the host as script context, and executes it.
 */
using System;
using System.IO;
using GARREREN.LORRILIO.PocketPiccolo;
using System.Drawing;
using System.Collections.Specialized;
using ValsaVio.Common;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;
using ValsaVio.Client.Network;

namespace ValsaVio.Client
{
	/// <summary>
	/// A tile whose layout comes from ZZML and whose behavior comes from a script program. It is
	/// constructed first, and Initialize then loads and runs the script.
	/// </summary>
	[ScriptExport]
	public class ZZMLTile : Tile
	{
		/// <summary>
		/// Path of the compiled script that Initialize reads. It is assigned only at the end of the
		/// constructor.
		/// </summary>
		string _bytecodeFilename = null;

		/// <summary>
		/// Object handed to the script as its context. It is created over a new "store" child of
		/// the tile's storage.
		/// </summary>
		internal TileHost host = null;

		/// <summary>
		/// Stays null until Initialize loads a program. It is exposed through ScriptingProgram.
		/// </summary>
		private ValsaVio.Common.ScriptingRuntime.Program _scriptingProgram = null;

		// Enclosing control and surrounding execution context are used to instantiate the program
		// instance for this tile
		public ZZMLTile(ValsaVioControl clientControl, string id, StorageNode store, string bytecodeFilename) :
				base(clientControl, id, store)
		{
			// Extract the ZZML filename, open it, read it entirely into a byte[],
			// use LoadTile(byte[]) to process it and construct the UI
			IStorageProvider node = (store.getNode("zzml") as StorageNode).FindNodeMetadataKey("FileReference");

			// The metadata value is used as a file path. The whole file is buffered because the
			// deserializer takes a byte array.
			FileStream zzmlFile = new FileStream((node.Value as string), FileMode.Open, FileAccess.Read);
			byte[] zzmlBytes = new byte[zzmlFile.Length];
			zzmlFile.Read(zzmlBytes, 0, zzmlBytes.Length);
			zzmlFile.Close();
			// The scene graph is built before host and _bytecodeFilename are assigned, so nothing
			// reached from LoadTile can rely on them yet.
			this.LoadTile(zzmlBytes);

			// The host wraps this tile and a "store" child node, and Initialize passes it to the
			// script runtime inside a ScriptObject.
			host = new TileHost(this, store.createNode("store"));

			_bytecodeFilename = bytecodeFilename;
		}

		/// <summary>
		/// Deserializes raw ZZML bytes into a ZZMLSGTile and builds the tile's canvases and
		/// settings from it. The as-cast yields null if the root object has another type.
		/// </summary>
		public void LoadTile(byte[] zzmlBytes)
		{
			BinaryZZMLDeserializer deserializer = new BinaryZZMLDeserializer();
			ZZMLSGTile loadedTile = deserializer.Deserialize(zzmlBytes) as ZZMLSGTile;

			ConstructPiccoloSceneGraph(loadedTile);
		}

		/// <summary>
		/// Reads the bytecode file in full and loads it with the host and the tile id. It fails
		/// through CONSTRAINT if fewer bytes arrive than the file length or if no program is
		/// returned, and otherwise runs the program.
		/// </summary>
		internal override void Initialize()
		{
			using (FileStream _bytecodeFile = new FileStream(_bytecodeFilename, FileMode.Open))
			{
				byte[] bytecode = new byte[_bytecodeFile.Length];
				// A single Read may return fewer bytes than requested, which is why the count is
				// compared with the file length below.
				int nBytesRead = _bytecodeFile.Read(bytecode, 0, (int)_bytecodeFile.Length);
				CONSTRAINT.FAIL(nBytesRead == _bytecodeFile.Length, "Couldn't read bytecode from " + _bytecodeFilename);

				_scriptingProgram = clientControl.ScriptingRuntime.LoadProgram(bytecode,
					new Common.ScriptingRuntime.ObjectModel.ScriptObject(host), id);
				CONSTRAINT.FAIL(_scriptingProgram != null, "Couldn't create scripting program for " + _bytecodeFilename);
			}

			// The program executes only after the using block has closed the bytecode file.
			ScriptingProgram.Execute();
		}

		internal ValsaVio.Common.ScriptingRuntime.Program ScriptingProgram
		{
			get { return _scriptingProgram; }
		}

		/// <summary>
		/// Sets the tile type, search settings and button7Text, then turns each ZZML canvas into a
		/// Canvas that has its own ID table.
		/// </summary>
		internal void ConstructPiccoloSceneGraph(ZZMLSGTile sgTile)
		{
			// Split is the default and is kept when the ZZML gives no type. Matching ignores case,
			// so "FullTile" selects full and any unrecognized name selects split.
			this.TileType = TileType.split;
			if (sgTile.TileType != null)
			{
				switch (sgTile.TileType.ToLower())
				{
					case "fulltile":
						{
							this.TileType = TileType.full;
							break;
						}
					case "subleasedtile":
						{
							this.TileType = TileType.subleased;
							break;
						}
					case "splittile":
					default:
						{
							this.TileType = TileType.split;
							break;
						}
				}
			}

			// handled search params.
			searchEngineName = sgTile.SearchEngineName;
			searchEngineURL = sgTile.SearchEngineURL;
			searchExtraTerms = sgTile.SearchExtraTerms;
			button7Text = sgTile.button7Text;

			// now va va vroom!
			foreach (ZZMLSGCanvas canvas in sgTile.Canvases)
			{
				// The bounds may have been set to negative numbers to make the 
				// UI look nice in VS.NET, so we need to zero out any negative values
				float w = canvas.Bounds.Width;
				float h = canvas.Bounds.Height;

				// For example, bounds with width -10 and height 40 become 0 by 40.
				if (w < 0)
					w = 0;

				if (h < 0)
					h = 0;

				RectangleF bounds = new RectangleF(canvas.Bounds.X, canvas.Bounds.Y, w, h);

				// This starts as null so that ConstructPiccoloView creates a fresh table. Every
				// node under this canvas then registers in that same table through the ref
				// parameter.
				HybridDictionary idTable = null;
				Drawable node = ConstructPiccoloView(canvas, ref idTable);

				// ConstructPiccoloView returns a Canvas for a ZZMLSGCanvas node, which is what
				// this cast depends on.
				Canvas piccoloCanvas = node as Canvas;
				piccoloCanvas.IDTable = idTable;
				piccoloCanvas.id = canvas.ID;
				// Canvases with other IDs are still added below, but they get no named field.
				switch (canvas.ID.ToLower())
				{
					case "thumbcanvas":
						{
							thumbCanvas = piccoloCanvas;
							break;
						}
					case "quartercanvas":
						{
							quarterCanvas = piccoloCanvas;
							break;
						}
					case "fullcanvas":
						{
							fullCanvas = piccoloCanvas;
							break;
						}
				}

				// This replaces the bounds that ConstructPiccoloView set from the unclamped
				// values.
				piccoloCanvas.Bounds = bounds;
				addCanvas(piccoloCanvas);
			}
		}

		/// <summary>
		/// Maps a ZZML node to a drawable, choosing the case by the node's exact runtime type name,
		/// so a subclass with a new name falls to the default branch rather than its base's case.
		/// After the type-specific setup it copies the shared ID, visibility, focus and bounds-mode
		/// fields, then builds the children depth-first and appends them in order.
		/// </summary>
		internal Drawable ConstructPiccoloView(ZZMLSGGraphicsObject zzmlNode, ref HybridDictionary idTable)
		{
			Drawable drawable = null;
			if (idTable == null)
				idTable = new HybridDictionary();

			string type = zzmlNode.GetType().Name;
			switch (type)
			{
				case "ZZMLSGCanvas": // Canvas
					{
						ZZMLSGCanvas canvas = zzmlNode as ZZMLSGCanvas;
						RectangleF bounds = new RectangleF(canvas.Bounds.X, canvas.Bounds.Y, canvas.Bounds.Width, canvas.Bounds.Height);

						// Canvases whose ID is not one of the three known names become detail
						// canvases.
						CanvasType canvasType = CanvasType.detail;
						switch (canvas.ID.ToLower())
						{
							case "thumbcanvas":
								canvasType = CanvasType.thumb;
								break;
							case "quartercanvas":
								canvasType = CanvasType.quarter;
								break;
							case "fullcanvas":
								canvasType = CanvasType.full;
								break;
							default:
								canvasType = CanvasType.detail;
								break;
						}
						drawable = new Canvas(this, null, canvasType);

						(drawable as Canvas).background = GetBrushFromFillStyle(null, canvas.FillStyle);
						drawable.setBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);

						(drawable as Canvas).setLayout((Layout)canvas.layoutType, canvas.layoutProps);
						(drawable as Canvas).defaultLowerFocusId = canvas.UpFocusID;
						(drawable as Canvas).defaultUpperFocusId = canvas.DownFocusID;

						break;
					}
				case "ZZMLSGGroup": // Group
					{
						ZZMLSGGroup group = zzmlNode as ZZMLSGGroup;						

						Group piccoloGroup = new Group();

						piccoloGroup.x = group.Bounds.X;
						piccoloGroup.y = group.Bounds.Y;
						piccoloGroup.width = group.Bounds.Width;
						piccoloGroup.height = group.Bounds.Height;

						// The integer layout type is cast to Layout, so the two must agree on
						// numeric values.
						piccoloGroup.setLayout((Layout)group.layoutType, group.layoutProps);

						drawable = piccoloGroup;

						break;
					}
				case "ZZMLSGRectangle": // Rectangle
					{
						ZZMLSGRectangle rect = zzmlNode as ZZMLSGRectangle;
						Path p = Path.createRectangle(rect.Bounds.X, rect.Bounds.Y,
							rect.Bounds.Width, rect.Bounds.Height);
                        // The wrapped brush built from the fill style is unwrapped to its native
                        // brush before it is assigned to the path.
                        p.Brush = GetBrushFromFillStyle(p, rect.FillStyle).NativeBrush;
						p.pen = GetPenFromColor(rect.Pen);
						drawable = p;
						break;
					}
				case "ZZMLSGEllipse": // Ellipse
				// Circles share the ellipse branch, so a ZZMLSGCircle must be castable to
				// ZZMLSGEllipse, or the as-cast yields null.
				case "ZZMLSGCircle": // Circle
					{
						ZZMLSGEllipse ellipse = zzmlNode as ZZMLSGEllipse;
						Path p = Path.createEllipse(ellipse.Bounds.X, ellipse.Bounds.Y,
							ellipse.Bounds.Width, ellipse.Bounds.Height);
                        p.Brush = GetBrushFromFillStyle(p, ellipse.FillStyle).NativeBrush;
						p.pen = GetPenFromColor(ellipse.Pen);
						drawable = p;
						break;
					}
				case "ZZMLSGListBox": // ListBox
				// List boxes share the text setup. The ListBox widget is also held in textWidget,
				// so every text property set below applies to it as well.
				case "ZZMLSGText": // Text
					{
						ZZMLSGText text = zzmlNode as ZZMLSGText;
						ZZMLSGListBox listBox = zzmlNode as ZZMLSGListBox;

						Text textWidget = null;
						ListBox listBoxWidget = null;
						
						// The exact type name decides which widget is built. A Text bound to a
						// store path receives the "store" node.
						if (zzmlNode.GetType().Name == "ZZMLSGListBox")
						{
							listBoxWidget = new ListBox();
							listBoxWidget.text = listBox.Text;
							textWidget = listBoxWidget;
						}
						else if (text.StorePath != null)
						{
							textWidget = new Text(Store.getNode("store"), text.Text);
						}
						else
						{
							textWidget = new Text(text.Text);
						}

					    // Only Bold and Italic carry across. Any other ZZML style gives the
					    // default FontStyle value, which is Regular.
					    FontStyle fStyle = new FontStyle();
                        switch (text.FontStyle)
                        {
                            case ZZMLSGFontStyle.Bold:
                                fStyle = FontStyle.Bold;
                                break;
                            case ZZMLSGFontStyle.Italic:
                                fStyle = FontStyle.Italic;
                                break;
                            default:
                                fStyle = new FontStyle();
                                break;
                        }
						
						textWidget.font = new ValsaVio.Client.WrappedTypes.Font(text.FontFamily, text.FontSize, fStyle);
						textWidget.x = text.X;
						textWidget.y = text.Y;
						textWidget.width = text.Width;
						textWidget.height = text.Height;

						// An unrecognized alignment leaves the widget's default alignment in
						// place.
						switch (text.Alignment)
						{
							case ZZMLSGTextAlignment.Left:
								{
									textWidget.textAlignment = TextAlignment.left;
									break;
								}
							case ZZMLSGTextAlignment.Center:
								{
									textWidget.textAlignment = TextAlignment.center;
									break;
								}
							case ZZMLSGTextAlignment.Right:
								{
									textWidget.textAlignment = TextAlignment.right;
									break;
								}
							default:
								{
									break;
								}
						}
						
						// A solid fill gives its own color, a gradient gives the color of its
						// first stop, and anything else gives white.
						textWidget.textColor = new ValsaVio.Client.WrappedTypes.Color(GetColorFromFillStyle(textWidget,text.FillStyle));
						// Each optional color below is applied only when present; otherwise the
						// widget keeps its default.
						if (text.BackgroundColor != null)
						{
							textWidget.background = new ValsaVio.Client.WrappedTypes.Brush((int)text.BackgroundColor.Red,
								(int)text.BackgroundColor.Green,
								(int)text.BackgroundColor.Blue);
						}

						if (text.BorderColor != null)
						{
							textWidget.borderColor = GetColorFromZZMLColor(text.BorderColor);
						}
						if (text.DisabledTextColor != null)
						{
							textWidget.disabledTextColor = GetColorFromZZMLColor(text.DisabledTextColor);
						}
						if (text.DisabledBackgroundColor != null)
						{
							textWidget.disabledBackground = GetBrushFromZZMLColor(text.DisabledBackgroundColor);
						}
						if (text.DisabledBorderColor != null)
						{
							textWidget.disabledBorderColor = GetColorFromZZMLColor(text.DisabledBorderColor);
						}
						if (text.FocusedTextColor != null)
						{
							textWidget.focusedTextColor = GetColorFromZZMLColor(text.FocusedTextColor);
						}
						if (text.FocusedBackgroundColor != null)
						{
							textWidget.focusedBackground = GetBrushFromZZMLColor(text.FocusedBackgroundColor);
						}
						if (text.FocusedBorderColor != null)
						{
							textWidget.focusedBorderColor = GetColorFromZZMLColor(text.FocusedBorderColor);
						}

						textWidget.editable = text.Editable;
						textWidget.inputMode = (InputMode)text.InputMode;

						// listBox is non-null only for ZZMLSGListBox, which is the same case in
						// which listBoxWidget was created.
						if (listBox != null)
						{
							listBoxWidget.allowUserItem = listBox.AllowUserItem;
							listBoxWidget.sorted = listBox.Sorted;
							// Items are added in ZZML order, and any ordering beyond that is left
							// to the widget's sorted flag.
							foreach (string item in listBox.ListItems)
							{
								listBoxWidget.addItem(item);
							}
						}
						
						if (text.StorePath != null)
						{
							textWidget.storePath = text.StorePath;
						}

						drawable = textWidget;
						break;
					}
				case "ZZMLSGPath": // Path
					{
						ZZMLSGPath zzmlPath = zzmlNode as ZZMLSGPath;
						Path path = new Path();
						// cur is the path that receives points. lastX and lastY hold the previous
						// coordinates, which the horizontal and vertical segments reuse.
						Path cur = null;
						float lastX = 0.0f, lastY = 0.0f;
						bool first = true;
						foreach (ZZMLSGPathElement pathElement in zzmlPath.PathData)
						{
							switch (pathElement.ElementType)
							{
								// Move "relative"
								case ZZMLSGPathElementType.LineToRel:
								case ZZMLSGPathElementType.MoveToRel:
									// The first relative element starts the path and adds its
									// point. Later relative elements only update the last
									// position.
									if(cur == null)
										cur = path;

									if(first)
									{
										cur.addPoint(new ValsaVio.Client.WrappedTypes.Point(pathElement.Data1, pathElement.Data2));
										first = false;
									}
									lastX = pathElement.Data1;
									lastY = pathElement.Data2;
									break;

								// Move "absolute"
								case ZZMLSGPathElementType.LineToAbs:
								case ZZMLSGPathElementType.MoveToAbs:
									// Absolute moves and lines add their point directly.
									cur.addPoint(new ValsaVio.Client.WrappedTypes.Point(pathElement.Data1, pathElement.Data2));
									lastX = pathElement.Data1;
									lastY = pathElement.Data2;
									break;

								// horizontal
								case ZZMLSGPathElementType.HorRel:
								case ZZMLSGPathElementType.HorAbs:
									// Horizontal steps keep the previous Y. For example, after a
									// point at (10, 20), a horizontal element with Data1 = 40 adds
									// (40, 20).
									cur.addPoint(new ValsaVio.Client.WrappedTypes.Point(pathElement.Data1, lastY));
									lastX = pathElement.Data1;
									break;

								// vertical
								case ZZMLSGPathElementType.VerRel:
								case ZZMLSGPathElementType.VerAbs:
									// Vertical steps keep the previous X and take the new Y from
									// Data1.
									cur.addPoint(new ValsaVio.Client.WrappedTypes.Point(lastX, pathElement.Data1));
									lastY = pathElement.Data1;
									break;

								case ZZMLSGPathElementType.ClosePath:
									// Closing only marks the path as closed and adds no point.
									cur.closed = true;
									break;
								default:
									{
										break;
									}
							}
						}
						
                        path.Brush = GetBrushFromFillStyle(path, zzmlPath.FillStyle).NativeBrush;
						path.pen = GetPenFromColor(zzmlPath.Pen);
						
						// When all four values were set, the bounds are applied in one call.
						// Otherwise each value that was set is assigned on its own, and the rest
						// stay as the points produced them.
						if (zzmlPath.XWasSet && zzmlPath.YWasSet && zzmlPath.WidthWasSet && zzmlPath.HeightWasSet)
						{
							path.SetBounds(zzmlPath.X, zzmlPath.Y, zzmlPath.Width, zzmlPath.Height);
						}
						else
						{
							if (zzmlPath.XWasSet) path.x = zzmlPath.X;
							if (zzmlPath.YWasSet) path.y = zzmlPath.Y;
							if (zzmlPath.WidthWasSet) path.width = zzmlPath.Width;
							if (zzmlPath.HeightWasSet) path.height = zzmlPath.Height;
						}
						
						drawable = path;

						break;
					}
				case "ZZMLSGImage": // Image (asset image)
					{
						ZZMLSGImage image = zzmlNode as ZZMLSGImage;
						Image img = new Image();

						// A store reference in Href takes precedence over embedded bytes. With
						// neither, the image gets no bitmap.
						if (image.Href != null)
							img.ZZBitmap = ((StorageNode)Store).BitmapItem(image.Href);
					    else if (image.ImageData != null)
					    {
					        MemoryStream byteStream = new MemoryStream(image.ImageData);
					        img.ZZBitmap = new ZZBitmap(byteStream);
					    }

						img.setBounds(image.Bounds.X, image.Bounds.Y, image.Bounds.Width, image.Bounds.Height);
						drawable = img;
						break;
					}
				case "ZZMLSGStoreImage": // store image
					{
						ZZMLSGStoreImage storeImage = zzmlNode as ZZMLSGStoreImage;
						Image img = new Image(Store.getNode("store"), storeImage.Path);
						// Width and height are taken only when they were set in the ZZML, while X
						// and Y are copied in both branches.
						if (storeImage.HeightWasSet && storeImage.WidthWasSet)
						{
							img.setBounds(storeImage.X, storeImage.Y, storeImage.Width, storeImage.Height);
						} else {
							if (storeImage.HeightWasSet) img.Height = storeImage.Height;
							if (storeImage.WidthWasSet) img.Width = storeImage.Width;
							img.X = storeImage.X;
							img.Y = storeImage.Y;
						}
						// The scale mode is stored as its integer value.
						img.scaleMode = (int) storeImage.ScaleMode;
						drawable = img;
						break;
					}
				case "ZZMLSGButton": // button
					{
						ZZMLSGButton zzmlButton = zzmlNode as ZZMLSGButton;
						// The button type is cast from the ZZML integer, so it depends on the
						// member order of ButtonType.
						Button button = new Button(Store.getNode("store"), (ButtonType)zzmlButton.Type, zzmlButton.Text);
						// Each image path is applied only when it is present.
						if (zzmlButton.EnabledImagePath != null) button.enabledImageStorePath = zzmlButton.EnabledImagePath;
						if (zzmlButton.EnabledFocusedImagePath != null) button.enabledFocusedImageStorePath = zzmlButton.EnabledFocusedImagePath;
						if (zzmlButton.DisabledImagePath != null) button.disabledImageStorePath = zzmlButton.DisabledImagePath;
						if (zzmlButton.SelectedEnabledImagePath != null) button.selectedEnabledImageStorePath = zzmlButton.SelectedEnabledImagePath;
						if (zzmlButton.SelectedEnabledFocusedImagePath != null) button.selectedEnabledFocusedImageStorePath = zzmlButton.SelectedEnabledFocusedImagePath;
						if (zzmlButton.SelectedDisabledImagePath != null) button.selectedDisabledImageStorePath = zzmlButton.SelectedDisabledImagePath;
						if (zzmlButton.TextColor != null) button.textColor = new ValsaVio.Client.WrappedTypes.Color(zzmlButton.TextColor.Red, 
							zzmlButton.TextColor.Green,
							zzmlButton.TextColor.Blue);
						if (zzmlButton.DisabledTextColor != null) button.disabledTextColor = new ValsaVio.Client.WrappedTypes.Color(zzmlButton.DisabledTextColor.Red, 
							zzmlButton.DisabledTextColor.Green,
							zzmlButton.DisabledTextColor.Blue);
						
						button.contentAlignment = (ContentAlignment)zzmlButton.ContentAlignment;
						button.enabled = zzmlButton.Enabled;
						button.selected = zzmlButton.Selected;

						FontStyle fStyle = new FontStyle();
						switch (zzmlButton.FontStyle)
						{
							case ZZMLSGFontStyle.Bold:
								fStyle = FontStyle.Bold;
								break;
							case ZZMLSGFontStyle.Italic:
								fStyle = FontStyle.Italic;
								break;
							default:
								fStyle = new FontStyle();
								break;
						}
						// Only x and y are copied here; the button's width and height are not set
						// from the ZZML.
						button.font = new ValsaVio.Client.WrappedTypes.Font(zzmlButton.FontFamily, (float)(zzmlButton.FontSize), fStyle);
						button.x = zzmlButton.X;
						button.y = zzmlButton.Y;

						drawable = button;
						break;
					}
				// Command, radio and check box nodes all become Button widgets with a fixed type,
				// carrying the node's text and bounds.
				case "ZZMLSGCommandButton": // Command Barbutton
					{
						ZZMLSGCommandButton button = zzmlNode as ZZMLSGCommandButton;
						Button piccoloButton = new Button(Store.getNode("store"),
							ButtonType.command,
							button.Text);
						piccoloButton.Bounds = new RectangleF(button.Bounds.X,
							button.Bounds.Y, button.Bounds.Width, button.Bounds.Height);
						drawable = piccoloButton;
						break;
					}
				case "ZZMLSGRadioButton": // Radio button
					{
						ZZMLSGRadioButton button = zzmlNode as ZZMLSGRadioButton;
						Button piccoloButton = new Button(Store.getNode("store"),
							ButtonType.radio,
							button.Text);
						piccoloButton.Bounds = new RectangleF(button.Bounds.X,
							button.Bounds.Y, button.Bounds.Width, button.Bounds.Height);
						drawable = piccoloButton;
						break;
					}
				case "ZZMLSGCheckBox": // Check box
					{
						ZZMLSGCheckBox button = zzmlNode as ZZMLSGCheckBox;
						Button piccoloButton = new Button(Store.getNode("store"),
							ButtonType.check,
							button.Text);
						piccoloButton.Bounds = new RectangleF(button.Bounds.X,
							button.Bounds.Y, button.Bounds.Width, button.Bounds.Height);
						drawable = piccoloButton;
						break;
					}
				case "ZZMLSGTextBox": // Text box
					{
						ZZMLSGTextBox textbox = zzmlNode as ZZMLSGTextBox;
						// Text boxes always become editable Text widgets.
						Text piccoloText = new Text(textbox.Text);
						piccoloText.editable = true;
						piccoloText.Bounds = new RectangleF(textbox.Bounds.X,
							textbox.Bounds.Y, textbox.Bounds.Width, textbox.Bounds.Height);
						drawable = piccoloText;
						break;
					}
				default:
					{
						// Unknown types are reported through CONSTRAINT.FAIL, and drawable stays
						// null in this branch.
						CONSTRAINT.FAIL("Unknown ZZML object type: " + zzmlNode.GetType().Name +
							" in " + Name);
						break;
					}
			}

			// Set bookkeeping values on all nodes
			if (zzmlNode.ID != null)
			{
				// The drawable keeps the ID's original case, but the table key is lower-cased, so
				// lookups must lower-case as well. A repeated ID overwrites the earlier entry.
				drawable.id = zzmlNode.ID;
				// Invariant: the ID Table only holds lower cased keys
				idTable[zzmlNode.ID.ToLower()] = drawable;
			}
			drawable.visible = zzmlNode.Visible;
			drawable.focusable = zzmlNode.Focusable;
			drawable.focusAfterUseId = zzmlNode.FocusAfterUseID;
			drawable.leftFocusId = zzmlNode.LeftFocusID;
			drawable.rightFocusId = zzmlNode.RightFocusID;
			drawable.upFocusId = zzmlNode.UpFocusID;
			drawable.downFocusId = zzmlNode.DownFocusID;
			drawable.ownerDrawsFocus = zzmlNode.OwnerDrawsFocus;
			// The bounds mode is cast from the ZZML integer into the BoundsMode enum.
			drawable.boundsMode = (BoundsMode)zzmlNode.BoundsMode;

			// Add children
			if (zzmlNode.Children != null)
			{
				// Only Canvas and Group drawables are allowed to have children.
				CONSTRAINT.REQUIRE(drawable is Canvas || drawable is Group, "only groups and canvases can have children");

				foreach (ZZMLSGGraphicsObject node in zzmlNode.Children)
				{
					// The same table is passed down, so IDs anywhere under one canvas share a
					// single namespace.
					Drawable childDrawable = ConstructPiccoloView(node, ref idTable);
					drawable.AppendChildImpl(childDrawable);
				}
			}

			// Complete
			return (Drawable) drawable;
		}

		/// <summary>
		/// Converts a ZZML color's RGB values into a wrapped brush. c must not be null, because it
		/// is dereferenced directly.
		/// </summary>
		internal WrappedTypes.Brush GetBrushFromZZMLColor(ZZMLSGColor c)
		{
			return new ValsaVio.Client.WrappedTypes.Brush(c.Red, c.Green, c.Blue);
		}
		internal WrappedTypes.Color GetColorFromZZMLColor(ZZMLSGColor c)
		{
			return new ValsaVio.Client.WrappedTypes.Color(c.Red, c.Green, c.Blue);
		}
		/// <summary>
		/// Returns white when no color is given, and otherwise the opaque RGB color.
		/// </summary>
		internal Color GetColor(ZZMLSGColor sgColor)
		{
			
			Color color = Color.White;

			if (sgColor != null)
			{
				color = Color.FromArgb(sgColor.Red, sgColor.Green, sgColor.Blue);
			}
			

			return color;
		}

		internal Color GetColorFromFillStyle(PNode node, ZZMLSGFillStyle fillStyle)
		{
			Color color = Color.FromArgb(255, 255, 255);

			if (fillStyle.Color != null)
			{
				color = Color.FromArgb(fillStyle.Color.Red, fillStyle.Color.Green, fillStyle.Color.Blue);
			}
			else if (fillStyle.LinearGradient != null)
			{
				// Only the first stop is used, so a gradient renders as a flat color; for example,
				// stops of red then blue give red.
				ZZMLSGStop stop = fillStyle.LinearGradient.Stops[0] as ZZMLSGStop;

				color = Color.FromArgb(stop.Color.Red, stop.Color.Green, stop.Color.Blue);
			}

			return color;
		}

		/// <summary>
		/// Resolves colors in the same order as GetColorFromFillStyle, but returns null when
		/// neither a color nor a gradient is set.
		/// </summary>
		internal ValsaVio.Client.WrappedTypes.Brush GetBrushFromFillStyle(PNode node, ZZMLSGFillStyle fillStyle)
		{
			ValsaVio.Client.WrappedTypes.Brush brush = null;

			if (fillStyle.Color != null)
			{
				brush = new ValsaVio.Client.WrappedTypes.Brush(Color.FromArgb(fillStyle.Color.Red, fillStyle.Color.Green, fillStyle.Color.Blue));
			}
			else if (fillStyle.LinearGradient != null)
			{
				ZZMLSGStop stop = fillStyle.LinearGradient.Stops[0] as ZZMLSGStop;

				brush = new ValsaVio.Client.WrappedTypes.Brush(Color.FromArgb(stop.Color.Red, stop.Color.Green, stop.Color.Blue));
			}

			return brush;
		}

		/// <summary>
		/// Linear interpolation between p1 and p2. t = 0 gives p1 and t = 1 gives p2; for example,
		/// t = 0.5 with p1 = 10 and p2 = 20 gives 15.
		/// </summary>
		private float lerp(float t, float p1, float p2)
		{
			float result = p1 + t * (p2 - p1);

			return result;
		}

		/// <summary>
		/// A null ZZML color yields a null pen; otherwise the pen uses the opaque RGB color.
		/// </summary>
		internal ValsaVio.Client.WrappedTypes.Pen GetPenFromColor(ZZMLSGColor color)
		{
			ValsaVio.Client.WrappedTypes.Pen pen = null;

			if (color != null)
			{
				pen = new ValsaVio.Client.WrappedTypes.Pen(Color.FromArgb(color.Red, color.Green, color.Blue));
			}

			return pen;
		}
	}
}
