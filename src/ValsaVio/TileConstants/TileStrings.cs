/*
 * Collects the lower-case names used in tile markup: element names, attribute names, allowed
 * attribute values, event-handler attributes and canvas ids. Because they are const, their values
 * are compiled into each caller, so a change here needs those callers rebuilt too.
 * EventHandlerCasedName lower-cases a handler name and maps it, through a switch over the ATTR_ON
 * constants, to its camel-cased form.
 */
using System;

namespace ValsaVio
{
	namespace TileConstants
	{
		public class TileStrings
		{
			/// <summary>
			/// Element names start here; several of these strings reappear as attribute or value
			/// names further down, so a string alone does not show which list it came from.
			/// </summary>
			public const string ELEM_TILE_ = "tile";
			public const string ELEM_CANVAS_ = "canvas";
			public const string ELEM_TEXT_ = "text";
			public const string ELEM_LISTBOX_ = "listbox";
			/// <summary>
			/// A list entry element is named "item", not "listitem".
			/// </summary>
			public const string ELEM_LISTITEM_ = "item";
			public const string ELEM_SCRIPT_ = "script";
			/// <summary>
			/// ELEM_INITIALSTORE_ has the value "store".
			/// </summary>
			public const string ELEM_INITIALSTORE_ = "store";
			public const string ELEM_POINT_ = "point";
			public const string ELEM_PATH_ = "path";
			public const string ELEM_RECTANGLE_ = "rectangle";
			public const string ELEM_ELLIPSE_ = "ellipse";
			public const string ELEM_CIRCLE_ = "circle";
			public const string ELEM_IMAGE_ = "image";
			public const string ELEM_BUTTON_ = "button";
			public const string ELEM_SYNCTREES_ = "synctrees";
			public const string ELEM_SYNCTREE_ = "synctree";
			public const string ELEM_SYNCSET_ = "syncset";
			public const string ELEM_SYNCPAIR_ = "syncpair";
			public const string ELEM_GROUP_ = "group";
			
			/// <summary>
			/// Attribute names start here; some values differ from their constant names, so go by
			/// the string.
			/// </summary>
			public const string ATTR_ID_ = "id";
			public const string ATTR_NEWSR = "newsr";
			public const string ATTR_TITLE_ = "title";
			/// <summary>
			/// ATTR_TILETYPE_ and ATTR_TYPE_ both hold "type", so both match the same attribute.
			/// </summary>
			public const string ATTR_TILETYPE_ = "type";
			public const string ATTR_SRC_ = "src";
			public const string ATTR_X_ = "x";
			public const string ATTR_Y_ = "y";
			public const string ATTR_WIDTH_ = "width";
			public const string ATTR_HEIGHT_ = "height";
			public const string ATTR_VISIBLE_ = "visible";
			public const string ATTR_FOCUSABLE_ = "focusable";
			public const string ATTR_BRUSH_ = "brush";
			public const string ATTR_PEN_ = "pen";
			public const string ATTR_WRAPMODE_ = "wrapmode";
			public const string ATTR_LAYOUT_ = "layout";
			public const string ATTR_LAYOUTPROPS_ = "layoutprops";
			/// <summary>
			/// Same string as ELEM_TEXT_ and VALUE_INPUTMODE_TEXT_.
			/// </summary>
			public const string ATTR_TEXT_ = "text";
			public const string ATTR_TEXTALIGN_ = "textalignment";
			public const string ATTR_VALUE_ = "value";
			public const string ATTR_EDITABLE_ = "editable";
			public const string ATTR_BOUNDSMODE_ = "boundsmode";
			public const string ATTR_SCALEMODE_ = "scalemode";
			/// <summary>
			/// The value ends in "id", unlike the constant name.
			/// </summary>
			public const string ATTR_FOCUSAFTERUSE_ = "focusafteruseid";
			/// <summary>
			/// These four directional focus attributes and the two default focus attributes below
			/// all have values ending in "id".
			/// </summary>
			public const string ATTR_LEFTFOCUSID_ = "leftfocusid";
			public const string ATTR_RIGHTFOCUSID_ = "rightfocusid";
			public const string ATTR_UPFOCUSID_ = "upfocusid";
			public const string ATTR_DOWNFOCUSID_ = "downfocusid";
			public const string ATTR_OWNERDRAWSFOCUS_ = "ownerdrawsfocus";
			public const string ATTR_DEFAULTUPPERFOCUSID_ = "defaultupperfocusid";
			public const string ATTR_DEFAULTLOWERFOCUSID_ = "defaultlowerfocusid";
			/// <summary>
			/// The value is "language", not "lang".
			/// </summary>
			public const string ATTR_LANG_ = "language";
			public const string ATTR_STOREPATH_ = "storepath";
			public const string ATTR_CLOSED_ = "closed";
			public const string ATTR_SHELFLIFE_ = "shelflife";
			public const string ATTR_URL_ = "url";
			/// <summary>
			/// ATTR_DATESTAMP_ holds "last".
			/// </summary>
			public const string ATTR_DATESTAMP_ = "last";
			public const string ATTR_FONT_ = "font";
			public const string ATTR_SEARCHENGINENAME_ = "searchenginename";
			public const string ATTR_SEARCHENGINEURL_ = "searchengineurl";
			public const string ATTR_SEARCHEXTRATERMS_ = "searchextraterms";
			public const string ATTR_BUTTON7TEXT_ = "button7text";

			/// <summary>
			/// Colour and image-path attributes; each enabled, disabled, focused or selected
			/// variant is a separate attribute name.
			/// </summary>
			public const string ATTR_TEXTCOLOR_ = "textcolor";
			public const string ATTR_BACKGROUND_ = "background";
			public const string ATTR_BACKGROUNDCOLOR_ = "backgroundcolor";
			public const string ATTR_BORDERCOLOR_ = "bordercolor";
			public const string ATTR_DISABLEDTEXTCOLOR_ = "disabledtextcolor";
			public const string ATTR_DISABLEDBACKGROUND_ = "disabledbackground";
			public const string ATTR_DISABLEDBORDERCOLOR_ = "disabledbordercolor";
			public const string ATTR_FOCUSEDTEXTCOLOR_ = "focusedtextcolor";
			public const string ATTR_FOCUSEDBACKGROUND_ = "focusedbackground";
			public const string ATTR_FOCUSEDBORDERCOLOR_ = "focusedbordercolor";
			public const string ATTR_ENABLEDIMAGESTOREPATH_ = "enabledimagestorepath";
			public const string ATTR_ENABLEDFOCUSEDIMAGESTOREPATH_ =
				"enabledfocusedimagestorepath";
			public const string ATTR_DISABLEDIMAGESTOREPATH_ =
				"disabledimagestorepath";
			public const string ATTR_SELECTEDENABLEDIMAGESTOREPATH_ =
				"selectedenabledimagestorepath";
			public const string ATTR_SELECTEDENABLEDFOCUSEDIMAGESTOREPATH_ =
				"selectedenabledfocusedimagestorepath";
			public const string ATTR_SELECTEDDISABLEDIMAGESTOREPATH_ =
				"selecteddisabledimagestorepath";
			/// <summary>
			/// Plain "enabled" and "selected" attributes, distinct from the image-path attributes
			/// above that embed the same words.
			/// </summary>
			public const string ATTR_ENABLED_ = "enabled";
			public const string ATTR_SELECTED_ = "selected";
			
			public const string ATTR_TYPE_ = "type";
			public const string ATTR_CONTENTALIGNMENT_ = "contentalignment";
			public const string ATTR_ALLOWUSERITEM_ = "allowuseritem";
			public const string ATTR_INPUTMODE_ = "inputmode";
			public const string ATTR_SORTED_ = "sorted";
			
			/// <summary>
			/// Allowed attribute values start here; "left", "center" and "right" carry no group
			/// prefix in their names.
			/// </summary>
			public const string VALUE_LEFT_ = "left";
			public const string VALUE_CENTER_ = "center";
			public const string VALUE_RIGHT_ = "right";
			public const string VALUE_FULLTILE_ = "fulltile";
		        public const string VALUE_SPLITTILE_ = "splittile";
		        public const string VALUE_SUBLEASEDTILE_ = "subleasedtile";
			/// <summary>
			/// VALUE_LAYOUT_MANUAL_ and VALUE_BOUNDSMODE_MANUAL_ both hold "manual", so the value
			/// alone cannot tell them apart.
			/// </summary>
			public const string VALUE_LAYOUT_MANUAL_ = "manual";
			public const string VALUE_LAYOUT_VERTICAL_ = "vertical";
			public const string VALUE_LAYOUT_HORIZONTAL_ = "horizontal";
			public const string VALUE_LAYOUT_FLOW_ = "flow";
			public const string VALUE_BOUNDSMODE_AUTO_ = "auto";
			public const string VALUE_BOUNDSMODE_WIDTH_ = "autowidth";
			public const string VALUE_BOUNDSMODE_HEIGHT_ = "autoheight";
			public const string VALUE_BOUNDSMODE_MANUAL_ = "manual";
			public const string VALUE_SCALEMODE_STRETCH_ = "stretch";
			public const string VALUE_SCALEMODE_CROP_ = "crop";
			public const string VALUE_BUTTONTYPE_SIMPLE_ = "simple";
			public const string VALUE_BUTTONTYPE_COMMAND_ = "command";
			public const string VALUE_BUTTONTYPE_RADIO_ = "radio";
			public const string VALUE_BUTTONTYPE_CHECK_ = "check";
			/// <summary>
			/// Repeats the "font" string of ATTR_FONT_.
			/// </summary>
			public const string VALUE_FONTPART_FONT_ = "font";
			public const string VALUE_FONTPART_SMALL_ = "small";
			public const string VALUE_FONTPART_BOLD_ = "bold";
			public const string VALUE_FONTPART_ITALIC_ = "italic";
    		public const string VALUE_FONTPART_REGULAR_ = "regular";
    		public const string VALUE_FONTPART_UNDERLINE_ = "underline"; 
    		public const string VALUE_FONTPART_STRIKEOUT_ = "strikeout"; 
			public const string VALUE_INPUTMODE_T9_ = "t9";
			public const string VALUE_INPUTMODE_NUMBER_ = "number";
			public const string VALUE_INPUTMODE_TEXT_ = "text";
			
			/// <summary>
			/// Event-handler attribute names, stored lower-case; each has a case in
			/// EventHandlerCasedName, so a new handler constant needs a matching case there or that
			/// method falls to its default.
			/// </summary>
			public const string ATTR_ONLOAD_ = "onload";
			public const string ATTR_ONUNLOAD_ = "onunload";
			public const string ATTR_ONACTIVATE_ = "onactivate";
			public const string ATTR_ONDEACTIVATE_ = "ondeactivate";
			public const string ATTR_ONRESIZE_ = "onresize";
			public const string ATTR_ONCLICK_ = "onclick";
			public const string ATTR_ONFOCUSGAINED_ = "onfocusgained";
			public const string ATTR_ONFOCUSLOST_ = "onfocuslost";
			public const string ATTR_ONCHANGE_ = "onchange";
			public const string ATTR_ONTICK_ = "ontick";
			public const string ATTR_ONVIEWCHANGED_ = "onviewchanged";
			public const string ATTR_ONERROR_ = "onerror";
			public const string ATTR_ONCOMPLETE_ = "oncomplete";
			public const string ATTR_ONPREVIOUS_ = "onprevious";
			public const string ATTR_ONNEXT_ = "onnext";
			/// <summary>
			/// Shares the "button7" part with ATTR_BUTTON7TEXT_.
			/// </summary>
			public const string ATTR_ONBUTTON7CLICK_ = "onbutton7click";
			public const string ATTR_ONSTARTED_ = "onstarted";
			public const string ATTR_ONFAILED_ = "onfailed";
			public const string ATTR_ONSUCCEEDED_ = "onsucceeded";
			
			public const string MISC_JAVASCRIPT_ = "javascript";
			
			public const string ID_FULLCANVAS = "fullcanvas";
			public const string ID_THUMBCANVAS = "thumbcanvas";
			public const string ID_QUARTERCANVAS = "quartercanvas";
			
			// utility method to convert an event handler name such as onclick,
			// which is how it is stored internally, to its cased form onClick
			
			public static string EventHandlerCasedName(string uncasedName)
			{
				// Lower-casing first makes the match case-insensitive: "onClick", "ONCLICK" and
				// "onclick" all return "onClick"; a null argument throws at ToLower before any
				// case is tried.
				switch(uncasedName.ToLower())
				{
					// Case labels must be compile-time constants, which the const handler names
					// satisfy; two handler constants with the same value would stop the switch
					// compiling.
					case ATTR_ONLOAD_:				return "onLoad";
					case ATTR_ONUNLOAD_:			return "onUnload";
					case ATTR_ONACTIVATE_:			return "onActivate";
					case ATTR_ONDEACTIVATE_:		return "onDeactivate";
					case ATTR_ONRESIZE_:			return "onResize";
					case ATTR_ONCLICK_:				return "onClick";
					case ATTR_ONFOCUSGAINED_:		return "onFocusGained";
					case ATTR_ONFOCUSLOST_:			return "onFocusLost";
					case ATTR_ONCHANGE_:			return "onChange";
					case ATTR_ONTICK_:				return "onTick";
					case ATTR_ONVIEWCHANGED_:		return "onViewChanged";
					case ATTR_ONERROR_:				return "onError";
					case ATTR_ONCOMPLETE_:			return "onComplete";
					case ATTR_ONPREVIOUS_:			return "onPrevious";
					case ATTR_ONNEXT_:				return "onNext";
					// Digits stay as they are: "onbutton7click" becomes "onButton7Click".
					case ATTR_ONBUTTON7CLICK_:		return "onButton7Click";
					case ATTR_ONSTARTED_:			return "onStarted";
					case ATTR_ONFAILED_:			return "onFailed";
					case ATTR_ONSUCCEEDED_:			return "onSucceeded";
					
					// Any name outside the 19 handler constants lands here and is reported through
					// CONSTRAINT.FAIL with the argument as passed, not lower-cased.
					default:
						Diagnostics.CONSTRAINT.FAIL(String.Format(
							"Unrecognized event handler name: {0}", uncasedName));
						// If FAIL returns, the caller receives null instead of a cased name.
						return null;
				}
			}
		}
	} // end namespace TileConstants
} // end namespace ValsaVio
