/*
 * Builds a demo tile with full, quarter and thumbnail canvases and fills the full canvas with
 * checkboxes, radio groups, editable text, a list box, shapes, an image and text blocks. A timer
 * tick rewrites a counter into the full, quarter and thumbnail views and changes its own interval
 * as the count grows. The Order! button opens a detail canvas whose ok button closes it again, and
 * a second button shows a dialog canvas. Element ids tie together focus navigation, default focus
 * and hot keys. A separate event-args class carries the HTTP code, error message and result table
 * of a finished personalization call.
 */
using System;
using GARREREN.LORRILIO.Piccolo.Util;
using ValsaVio.DOM.Extended;
using ValsaVio.Client;

namespace ValsaVio.Client
{
	/// <summary>
	/// Tile subclass whose controls are kept in fields so that event handlers can read and toggle
	/// them after onLoad has built them.
	/// </summary>
	internal class TestTile : Tile
	{
		private Button _pizzaBox;
		private Button _cheeseRadio;
		private Button _roniRadio;
		private Button _orderButton;
		private Button _subBox;
		private Button _lettuceRadio;
		private Button _tomatoRadio;
		private Button _okButton;

		private Text _statusText;
		private Text _deliveryText;
		private Canvas _detailCanvas;
		private Canvas _dialogCanvas;

		private Text _quarterText;
		private Text _thumbText;
		private Text _choice;
		private ListBox _toppingsBox;

		private Image _image;

		/// <summary>
		/// Counter shown by the tick handler; it starts at 1 and also drives the timer interval
		/// choices there.
		/// </summary>
		private int _numPizzas = 1;
		/// <summary>
		/// Shared by every TestTile instance, so each loaded tile gets a distinct number in its
		/// canvas ids.
		/// </summary>
		static private int testTileNum = 1;

		/// <summary>
		/// LoadTile runs here, so the three canvases exist before TestTile_onLoad touches them;
		/// that handler dereferences all three.
		/// </summary>
		public TestTile(ValsaVioControl valsaVio, string id, StorageNode store) : base (valsaVio, id, store)
		{
			onLoad += new ClientEventHandler(TestTile_onLoad);
			TileType = ValsaVioTypes.REGULAR_TILE;
			LoadTile();
		}

		/// <summary>
		/// Only creates the empty canvases; all content is added later in TestTile_onLoad.
		/// </summary>
		public void LoadTile()
		{
			fullCanvas = new Canvas( this );
			quarterCanvas = new Canvas( this );
			thumbCanvas = new Canvas( this );
		}
		
		/// <summary>
		/// Builds the full, quarter and thumbnail content in order. Several positions are computed
		/// from controls created just before them, so reordering these blocks changes the layout.
		/// </summary>
		private void TestTile_onLoad(ClientEventArgs args)
		{
			fullCanvas.background = new WrappedTypes.Brush( System.Drawing.Color.LightYellow );
			fullCanvas.onActivate += new ClientEventHandler(fullCanvas_onActivateCanvas);
			fullCanvas.onDeactivate += new ClientEventHandler(fullCanvas_onDeactivateCanvas);
			fullCanvas.onResize += new ClientEventHandler(fullCanvas_onResize);
			onViewChanged += new ClientEventHandler( TestTile_onViewChanged );
			onError += new ClientEventHandler( TestTile_onError );

			// These strings must match ids assigned below ("pizza" and "order"); renaming a
			// control's id breaks the default focus silently.
			fullCanvas.defaultUpperFocusId = "pizza";
			fullCanvas.defaultLowerFocusId = "order";

			// Right edge of the left column: controls there get x = textInlay - width, so their
			// right edges line up at 100. For example, a 60-wide checkbox lands at x = 40.
			float textInlay = 100;
			Canvas upperHalf = fullCanvas;

			_quarterText = new Text("Pizza");
			_quarterText.x = 10;
			_quarterText.y = 10;
			quarterCanvas.appendChild(_quarterText);
			quarterCanvas.id = "TestTile Quarter " + testTileNum;
			
			_thumbText = new Text("P");
			_thumbText.x = 5;
			_thumbText.y = 5;
			thumbCanvas.appendChild(_thumbText);
			thumbCanvas.id = "TestTile Thumb " + testTileNum;
			
			// All three canvas ids use the same number because the counter is incremented only
			// after the last one is set. The first tile gets "TestTile Full 1" and the second gets
			// "... 2".
			fullCanvas.id = "TestTile Full " + testTileNum;
			testTileNum++;

			_pizzaBox = new Button(ValsaVioTypes.CHECKBOX, "Pizza");
			_pizzaBox.id = "pizza";
			_pizzaBox.x = textInlay-_pizzaBox.width;
			_pizzaBox.y = 10;
			_pizzaBox.selected = true;
			_pizzaBox.contentAlignment = ValsaVioTypes.ALIGN_RIGHT;
			upperHalf.appendChild(_pizzaBox);
			_pizzaBox.onChange += new ClientEventHandler(pizzaBox_CheckedChanged);
			// Uses the id assigned a few lines earlier, so the id must be set before this call.
			fullCanvas.setHotKeyId("1", _pizzaBox.id);

			onTick += new ClientEventHandler(TestTile_onTick);

			// Holds the pizza radio buttons and the choice text so they form one group; the sub
			// options use a separate group.
			Group pizza = new Group();
			
			_cheeseRadio = new Button(ValsaVioTypes.RADIO_BUTTON, "Cheese");
			_cheeseRadio.x = textInlay-_cheeseRadio.width;
			// Each control in a column sits 3 units below the bottom of the one above it: y =
			// previous y + previous height + 3.
			_cheeseRadio.y = _pizzaBox.y+_pizzaBox.height+3;
			_cheeseRadio.selected = true;
			_cheeseRadio.contentAlignment = ValsaVioTypes.ALIGN_RIGHT;
			_cheeseRadio.id = "cheese";
			_cheeseRadio.onClick += new ClientEventHandler(radio_onClick);
			pizza.appendChild(_cheeseRadio);

			_roniRadio = new Button(ValsaVioTypes.RADIO_BUTTON, "'roni");
			_roniRadio.x = textInlay-_roniRadio.width;
			_roniRadio.y = _cheeseRadio.y+_cheeseRadio.height+3;
			_roniRadio.contentAlignment = ValsaVioTypes.ALIGN_RIGHT;
			_roniRadio.id = "roni";
			_roniRadio.onClick += new ClientEventHandler(radio_onClick);
			pizza.appendChild(_roniRadio);

			_choice = new Text();
			_choice.id = "choice";
			_choice.editable = true;
			_choice.text = "Choice";
			_choice.width = 85;
			_choice.x = textInlay-_choice.width;
			_choice.y = _roniRadio.y+_roniRadio.height+3;
			// Left/right/down navigation uses id strings; "toppings" and "choice" point at each
			// other, and changing either id breaks the pair.
			_choice.rightFocusId = "toppings";
			_choice.downFocusId = "order";
			_choice.onFocusGained += new ClientEventHandler(_choice_onFocusGained);
			_choice.onFocusLost += new ClientEventHandler(_choice_onFocusLost);
			_choice.onClick += new ClientEventHandler(_choice_onClick);
			pizza.appendChild(_choice);

			upperHalf.appendChild(pizza);

			// Left edge of the right column; sub controls are left-aligned at x = 140, unlike the
			// right-aligned pizza column.
			float subInlay = 140;


			_subBox = new Button(ValsaVioTypes.CHECKBOX, "Sub");
			_subBox.id = "sub";
			_subBox.x = subInlay;
			_subBox.y = 10;
			// Starts unselected, so the lettuce and tomato radios below start disabled. That
			// matches what subBox_onChanged would set, keeping the checkbox and radios consistent
			// before any change event.
			_subBox.selected = false;
			_subBox.contentAlignment = ValsaVioTypes.ALIGN_LEFT;
			upperHalf.appendChild(_subBox);
			_subBox.onChange += new ClientEventHandler(subBox_onChanged);
			fullCanvas.setHotKeyId("2", _subBox.id);

			Group sub = new Group();

			_lettuceRadio = new Button(ValsaVioTypes.RADIO_BUTTON, "Lettuce");
			_lettuceRadio.x = subInlay;
			_lettuceRadio.y = _subBox.y+_subBox.height+3;
			_lettuceRadio.selected = true;
			_lettuceRadio.contentAlignment = ValsaVioTypes.ALIGN_LEFT;
			_lettuceRadio.enabled = false;
			sub.appendChild(_lettuceRadio);

			_tomatoRadio = new Button(ValsaVioTypes.RADIO_BUTTON, "Tomato");
			_tomatoRadio.x = subInlay;
			_tomatoRadio.y = _lettuceRadio.y+_lettuceRadio.height+3;
			_tomatoRadio.contentAlignment = ValsaVioTypes.ALIGN_LEFT;
			_tomatoRadio.enabled = false;
			sub.appendChild(_tomatoRadio);

			_toppingsBox = new ListBox();
			_toppingsBox.id = "toppings";
			_toppingsBox.textAlignment = ValsaVioTypes.TEXT_ALIGN_LEFT;
			_toppingsBox.text = "Select one:";
			_toppingsBox.x = subInlay;
			// The gap here is 3 + 23 = 26 units in total reasoning terms: previous bottom plus
			// 22.5 + 0.5 = 23 units, larger than the 3-unit gap used elsewhere.
			_toppingsBox.y = _tomatoRadio.y+_tomatoRadio.height+22.5f+0.5f;
			_toppingsBox.width = 85;
			// One line tall, so only a single row of the list is visible at a time.
			_toppingsBox.height = _toppingsBox.lineHeight;
			_toppingsBox.addItem("onions");
			_toppingsBox.addItem("peppers");
			_toppingsBox.addItem("salt");
			_toppingsBox.addItem("pepper");
			_toppingsBox.addItem("oil");
			_toppingsBox.addItem("vinegar");

			_toppingsBox.leftFocusId = "choice";
			_toppingsBox.downFocusId = "order";
			_toppingsBox.onChange +=new ClientEventHandler(toppingsBox_onChange);
			sub.appendChild(_toppingsBox);

			upperHalf.appendChild(sub);

			_orderButton = new Button(ValsaVio.Client.ValsaVioTypes.COMMAND_BUTTON, "Order!");
			_orderButton.id = "order";
			_orderButton.x = 15;
			// Placed 10 units below the choice text, so it depends on _choice's final y and
			// height.
			_orderButton.y = _choice.y+_choice.height+10;
			_orderButton.leftFocusId = "choice";
			_orderButton.onClick += new ClientEventHandler(commandButton_Clicked);
			upperHalf.appendChild(_orderButton);

			Button dialogButton = new Button(ValsaVioTypes.COMMAND_BUTTON, "Check Flights");
			dialogButton.x = 120;
			// Positioned from the toppings box's bottom, which needs that box's height set first;
			// the image below is then stacked under this button.
			dialogButton.y = _toppingsBox.y+_toppingsBox.height+10;
			upperHalf.appendChild(dialogButton);
			dialogButton.onClick += new ClientEventHandler(dialogButton_onClick);

			WrappedTypes.Point[] pts = new WrappedTypes.Point[4];
			pts[ 0 ] = new WrappedTypes.Point( 10, 0 );
			pts[ 1 ] = new WrappedTypes.Point( 20, 10 );
			pts[ 2 ] = new WrappedTypes.Point( 10, 20 );
			pts[ 3 ] = new WrappedTypes.Point( 0, 10 );
			Path diamond = new Path();
			foreach( WrappedTypes.Point pt in pts )
				diamond.addPoint( pt );
			diamond.brush = new ValsaVio.Client.WrappedTypes.Brush( 255, 0, 0 );
			diamond.pen = new ValsaVio.Client.WrappedTypes.Pen( 0, 0, 0 );
			upperHalf.appendChild( diamond );


			_image = new Image( Store, "/ui/common/checkbox" );
			_image.x = 120;
			_image.y = dialogButton.y+dialogButton.height;
			_image.width = 50;
			_image.height = 50;
			_image.scaleMode = ValsaVioTypes.NO_SCALE;
			upperHalf.appendChild( _image );

			_statusText = new Text();
			_statusText.focusable = true;
			_statusText.textAlignment = ValsaVioTypes.TEXT_ALIGN_LEFT;
			_statusText.x = 10;
			_statusText.y = 120f;
			_statusText.text = "A nice\nlong line of text starts here and is really long";
			_statusText.width = 120f;
			// Sized to show exactly two lines of the status text.
			_statusText.height = 2 * _statusText.lineHeight;
			upperHalf.appendChild(_statusText);

			_deliveryText = new Text();
			_deliveryText.x = 10;
			_deliveryText.y = 135;
			upperHalf.appendChild(_deliveryText);

			Text text2 = new Text( "Amazon\nGoldbox" );
			text2.setBounds( 10, 180, 120, 17 );
			text2.textAlignment = ValsaVioTypes.TEXT_ALIGN_CENTER;
			upperHalf.appendChild(text2);

			Text text = new Text("List Tile");
			text.setBounds( 40, 160, 160, 17 );
			upperHalf.appendChild(text);

			Button listTileAddItem = new Button( ValsaVioTypes.COMMAND_BUTTON, "Add New Item" );
			listTileAddItem.setBounds( 70, 190, 0, 0 );
			upperHalf.appendChild( listTileAddItem );

			// Vertical layout with 3 units of vertical padding stacks the four checkboxes without
			// explicit coordinates; only the group's own x and y are set.
			Group checkBoxes = new Group();
			WrappedTypes.PropertyTable layoutProps = new WrappedTypes.PropertyTable();
			layoutProps[ "padding-vertical" ] = "3";
			checkBoxes.setLayout( ValsaVioTypes.VERTICAL_LAYOUT, layoutProps );
			Button checkBox1 = new Button( ValsaVioTypes.CHECKBOX, "CheckBox 1" );
			checkBoxes.appendChild( checkBox1 );
			Button checkBox2 = new Button( ValsaVioTypes.CHECKBOX, "CheckBox 2" );
			checkBoxes.appendChild( checkBox2 );
			Button checkBox3 = new Button( ValsaVioTypes.CHECKBOX, "CheckBox 3" );
			checkBoxes.appendChild( checkBox3 );
			Button checkBox4 = new Button( ValsaVioTypes.CHECKBOX, "CheckBox 4" );
			checkBox4.id = "checkbox4";
			checkBoxes.appendChild( checkBox4 );
			checkBoxes.x = 20;
			checkBoxes.y = 210;
			upperHalf.appendChild( checkBoxes );
			// The third hot key targets the fourth checkbox, the only one in the group given an
			// id.
			fullCanvas.setHotKeyId( "3", checkBox4.id );

			Text medText = new Text();
			medText.text = "Now is the time for all good men to come to the aid "+ 
				"of their country.  The quick brown fox jumped over the lazy dog.";
			medText.textAlignment = ValsaVioTypes.TEXT_ALIGN_CENTER;
			medText.x = 10;
			// Reads childrenBounds after all four checkboxes have been appended, so the text
			// starts 10 units below the laid-out stack.
			medText.y = checkBoxes.y+checkBoxes.childrenBounds.y+checkBoxes.childrenBounds.height+10;
			// Leaves a 10-unit margin on each side: x is 10 and the width is the available width
			// minus 20.
			medText.width = upperHalf.availableWidth-20;
			upperHalf.appendChild( medText );

			Text longText = new Text();
			longText.id = "Long Text";
			longText.background = new WrappedTypes.Brush( 0, 255, 0 );
			longText.textColor = new WrappedTypes.Color( System.Drawing.Color.LightYellow );
			longText.textAlignment = ValsaVioTypes.TEXT_ALIGN_RIGHT;
			// Starts 10 units below medText's bottom, so it depends on medText's height as
			// computed from its wrapped text.
			longText.setBounds( 10, medText.y+medText.height+10, upperHalf.availableWidth-20, 300 );
			longText.text =
				"Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Lorem ipsum dolor sit amet, consectetuer adipiscing elit. In egestas neque et sapien. Nulla venenatis urna. In in quam. Vestibulum faucibus commodo libero. Suspendisse a augue. Mauris mi. In in quam. Vestibulum faucibus commodo libero. Suspendisse a augue. Mauris mi.";
			upperHalf.appendChild(longText);

			Canvas personalizationCanvas = CreatePersonalizationCanvas();

			// Both canvases are built once here and reused every time the detail or dialog is
			// shown.
			_detailCanvas = CreateDetailCanvas();
			_dialogCanvas = CreateDialogCanvas();
		}

		private void _choice_onClick(ClientEventArgs args)
		{
			Console.WriteLine("text click");
		}

		private void _choice_onFocusLost(ClientEventArgs args)
		{
			Console.WriteLine("Text lost focus");
		}

		private void _choice_onFocusGained(ClientEventArgs args)
		{
			Console.WriteLine("Text gained focus");
		}
		private void toppingsBox_onChange(ClientEventArgs args)
		{
			Console.WriteLine("toppingsbox changed");
		}

		private void TestTile_onError( ClientEventArgs e )
		{
			Console.WriteLine( "Test Tile error" );
		}

		/// <summary>
		/// Writes the current count into all three views, then increments it. Starting at 1: the
		/// tick showing 2 makes the count 3, which is over 2, so the timer restarts at 500. The
		/// tick showing 10 makes it 11, which selects startTimer(100, true) on every later tick.
		/// After the tick showing 500, the count is 501 and the timer stops.
		/// </summary>
		private void TestTile_onTick(ClientEventArgs e)
		{
			_pizzaBox.text = _numPizzas+" Pizzas";
			_quarterText.text = _numPizzas+" Pizzas";
			_thumbText.text = _numPizzas+" P's";
			
			_numPizzas++;
			// The order of checks matters: the highest threshold is tested first, so a count over
			// 500 stops the timer instead of matching the lower branches.
			if (_numPizzas > 500)
				stopTimer();
			else if (_numPizzas > 10)
				startTimer(100, true);
			else if (_numPizzas > 2)
			{
				stopTimer();
				startTimer(500, true);
			}
		}

		private void TestTile_onViewChanged( ClientEventArgs e )
		{
		}

		private void fullCanvas_onActivateCanvas(ClientEventArgs args)
		{
		}

		private void fullCanvas_onDeactivateCanvas(ClientEventArgs args)
		{
		}

		
		private void fullCanvas_onResize(ClientEventArgs e)
		{
		}

		private void Button4_onClick(ClientEventArgs e)
		{
		}

		private void Button6_onClick(ClientEventArgs e)
		{
		}

		private void radio_onClick(ClientEventArgs e)
		{
		}

		private void dialogButton_onClick(ClientEventArgs e)
		{
			showDialog( _dialogCanvas );
		}

		private void button1Canvas_Submitted( ClientEventArgs e )
		{
		}

		private void pizzaBox_CheckedChanged(ClientEventArgs e)
		{
			// Both radios mirror the checkbox's selected state; no other shown code enables them.
			_cheeseRadio.enabled = _pizzaBox.selected;
			_roniRadio.enabled = _pizzaBox.selected;
		}

		private void subBox_onChanged(ClientEventArgs e)
		{
			_lettuceRadio.enabled = _subBox.selected;
			_tomatoRadio.enabled = _subBox.selected;
		}

		private void commandButton_Clicked(ClientEventArgs e)
		{
			// Opens the detail canvas built in onLoad; its ok button calls hideDetail to close it.
			showDetail(_detailCanvas, _orderButton, false, true);
		}

		private Canvas CreatePersonalizationCanvas()
		{
			Canvas personalizationCanvas = new Canvas( this );
			personalizationCanvas.id = "TestTile Personalize";
			personalizationCanvas.setLayout(ValsaVioTypes.VERTICAL_LAYOUT, null);
			return personalizationCanvas;
		}

		private Canvas CreateDetailCanvas()
		{
			Canvas detailCanvas = new Canvas( this );
			detailCanvas.background = new WrappedTypes.Brush( System.Drawing.Color.Lavender );
			Path rect = Path.createRectangle( 10, 10, 50, 50 );
			rect.brush = new WrappedTypes.Brush( 255, 150, 150 );
			detailCanvas.appendChild( rect );
			// The image button is not focusable, so focus stays on the ok button.
			Button image = new Button( 0, FullNode.ZButtonImage, null, null );
			image.focusable = false;
			// Centers the image on the rectangle. The rectangle's center is 10 + 50/2 = 35, so a
			// 20-wide image gets x = 35 - 10 = 25.
			image.x = rect.x+rect.width/2f-image.width/2f;
			image.y = rect.y+rect.height/2f-image.height/2f;
			detailCanvas.appendChild( image );
			_okButton = new Button(ValsaVioTypes.COMMAND_BUTTON, "ok");
			// Centers the ok button horizontally using the detail canvas's width at creation time.
			_okButton.x = detailCanvas.width/2f-_okButton.width/2f;
			_okButton.y = 70;
			_okButton.onClick += new ClientEventHandler(okButton_onClick);
			detailCanvas.appendChild(_okButton);
			detailCanvas.defaultLowerFocusId = _okButton.id;
			detailCanvas.onNext += new ClientEventHandler( canvas_onNext );
			return detailCanvas;
		}

		private void canvas_onNext( ClientEventArgs args )
		{
		}

		private Canvas CreateDialogCanvas()
		{
			Canvas dialogCanvas = new Canvas( this );
			WrappedTypes.PropertyTable layoutProps = new WrappedTypes.PropertyTable();
			// Centers each stacked child horizontally and adds 3 units of vertical padding; the
			// text and the two radios get no explicit coordinates.
			layoutProps["horizontal-align"] = "center";
			layoutProps["padding-vertical"] = "3";
			dialogCanvas.setLayout( ValsaVioTypes.VERTICAL_LAYOUT, layoutProps );
			dialogCanvas.id="testdialog";
			Text text1 = new Text("Which of these airports were you requesting?");
			// The fixed 100-unit width with rigid bounds makes the long question wrap within that
			// width.
			text1.boundsMode = ValsaVioTypes.RIGID_BOUND;
			text1.width = 100f;
			text1.textColor = new WrappedTypes.Color(255,255,255);
			dialogCanvas.appendChild(text1);
			Button dialogButton1 = new Button(ValsaVioTypes.RADIO_BUTTON, "Springfield, IL");
			dialogButton1.textColor = new WrappedTypes.Color(255,255,255);
			dialogButton1.selected = true;
			dialogCanvas.appendChild(dialogButton1);
			Button dialogButton2 = new Button(ValsaVioTypes.RADIO_BUTTON, "Springfield, MO");
			dialogButton2.textColor = new WrappedTypes.Color(255,255,255);
			dialogCanvas.appendChild(dialogButton2);
			dialogCanvas.onDeactivate += new ClientEventHandler(canvas_onDeactivate);
			return dialogCanvas;
		}

		private void canvas_onDeactivate( ClientEventArgs args )
		{
			Trace( "dialog canvas deactivated" );
		}

		private void okButton_onClick(ClientEventArgs e)
		{
			// Closes the detail canvas opened by commandButton_Clicked.
			hideDetail();
		}
	}

	/// <summary>
	/// Encapsulates result values from personalization completion.
	/// </summary>
	[ValsaVio.Runtime.Interop.ScriptExport]
	public class PersonalizationCompleteArgs : ClientEventArgs
	{
		private int _httpCode;
		private string _errorMessage;
		private System.Collections.Hashtable _resultValues;

		/// <summary>
		/// Get the response of the call. Possible values are the same as for HTTPStatus.
		/// </summary>
		[ValsaVio.Runtime.Interop.ScriptExport]
		public int httpCode { get { return _httpCode; } }

		/// <summary>
		/// Get the Error Message.  This will only ever be set if there was an error.
		/// </summary>
		[ValsaVio.Runtime.Interop.ScriptExport]
		public string errorMessage { get { return _errorMessage; } }
		
		/// <summary>
		/// Get the result values that came back after pushing
		/// "commit" settings on the server.  Usually, this will be a
		/// result code of 0 if everything went okay
		/// </summary>
		[ValsaVio.Runtime.Interop.ScriptExport]
		public System.Collections.Hashtable resultValues { get { return _resultValues; } }

		/// <summary>
		/// Builds a new PropertyTable around the result hashtable on each access instead of caching
		/// one.
		/// </summary>
		public WrappedTypes.PropertyTable ResultValues_old
		{
			get { return new WrappedTypes.PropertyTable( _resultValues ); }
		}

		/// <summary>
		/// Copies the three values from the network-level args at construction; the public
		/// properties only read these fields afterwards.
		/// </summary>
		internal PersonalizationCompleteArgs( object senderObj,  ValsaVio.Client.Network.PersonalizationCompletedArgs netArgs )
			:base( senderObj )
		{
			// Result is cast to int, so httpCode exposes the numeric value of whatever status the
			// network args carry.
			_httpCode = (int)netArgs.Result;
			_errorMessage = netArgs.ErrorMessage;
			_resultValues = netArgs.ResultValues;
		}
	}
}
