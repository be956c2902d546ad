/*
 * Holds a string together with a list of attribute ranges, appended in call order and never
 * merged. Single-attribute calls are wrapped in a one-entry HybridDictionary and passed to
 * AddAttributes. AddAttributes checks the indices against the current string before storing the
 * range for iterators to scan.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
	internal class AttributedString
	{
		// ======================================================
		#region Constructors

		public AttributedString()
		{
			attribs = new ArrayList();
		}

		public
		AttributedString(string str)
			: this()
		{
			this.str = str;
		}

		#endregion

		// ======================================================
		#region Properties

		public string Str
		{
			get { return str; }
			// Replacing the string does not recheck ranges already stored against the old one.
			set { str = value; }
		}

		public ArrayList Attributes
		{
			// Returns the live list, so ranges added later are seen by existing iterators.
			get { return attribs; }
		}

		#endregion

		// ======================================================
		#region Attribute management

		public void AddAttribute(StringAttribute attribute,
								 object value)
		{
			// Covers the whole string, inclusive of the last character; a one-character string
			// gives a single-character range, which the overload below accepts.
			AddAttribute(attribute, value, 0, str.Length - 1);
		}

		// --------------------------------------------

		public void AddAttribute(StringAttribute attribute,
								 object value,
								 int start,
								 int end)
		{
			// make sure we're dealing with something logical
			CONSTRAINT.REQUIRE(attribute != null, "Can't have a null attribute");
			// Like AddAttributes, allows end equal to start for a single character.
			CONSTRAINT.REQUIRE(end >= start, "Start must not be greater than end.");

			HybridDictionary dict = new HybridDictionary();

			dict.Add(attribute, value);

			AddAttributes(dict, start, end);
		}

		// --------------------------------------------

		public
		void AddAttributes(HybridDictionary attributes,
							int start,
							int end)
		{
			// make sure we're dealing with something logical
			CONSTRAINT.REQUIRE(attributes != null, "Can't have a null attributes.");
			// Indices are inclusive: for "hello" (length 5), start may be 0 and end at most 4, and
			// end must not be below start.
			CONSTRAINT.REQUIRE(start >= 0 && end <= str.Length - 1 && !(end < start),
								"Must have valid start and end indices.");

			// The dictionary is stored as passed, so changing it afterwards changes this range's
			// attributes.
			attribs.Add(new AttributeRange(attributes, start, end));
		}

		// --------------------------------------------

		public
		void RemoveAttribute(StringAttribute attribute, int index)
		{
			CONSTRAINT.FAIL("Not implemented yet");
		}

		// --------------------------------------------

		public
		void RemoveAttributes(int index)
		{
			CONSTRAINT.FAIL("Not implemented yet");
		}

		// --------------------------------------------

		private AttributedString GetSubString(int start, int end)
		{
			CONSTRAINT.FAIL("Not implemented yet");
			return null;
		}

		#endregion

		// ======================================================

		#region Member Variables

		private string		 str;
		private ArrayList	 attribs;

		#endregion
	}
}
