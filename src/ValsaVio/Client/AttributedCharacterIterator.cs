/*
 * Moves a cursor over the characters of an AttributedString and reports which attributes apply at
 * the cursor. Every query scans all attribute ranges in the order they were added, so for a
 * repeated key the last-added covering range wins. The cursor starts at index 0.
 */
using System;
using System.Collections;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    internal class AttributedCharacterIterator
    {
        public AttributedCharacterIterator(AttributedString astr)
        {
            // Ensure we're not given null to iterate over
            CONSTRAINT.REQUIRE(!(astr == null), "Cannot iterate over null string.");
            this.astr = astr;
        }

        // =================================================
        #region Properties

        public char Current
        {
            get { return astr.Str[index]; }
        }

		public void SetFirst()
		{
			index = StartIndex;
		}

        public int StartIndex
        {
            get { return 0; }
        }

        /// <summary>
        /// Last valid index, Length - 1; for "abc" it is 2.
        /// </summary>
        public int EndIndex
        {
            get { return astr.Str.Length - 1; }
        }
        
        public int Index
        {
            get { return index; }
            // Stores the value as given, without the clamping that Next and Previous apply.
            set { index = value; }
        }
        
        public void SetLast()
        {
            index = EndIndex;
        }

        #endregion

        // =================================================
        #region Navigation

        public void Next()
        {
            // Stops at EndIndex instead of moving past it, so repeated Next calls at the end leave
            // the cursor in place.
            if (index < EndIndex)
                index++;
        }

        public void Previous()
        {
            if (index > StartIndex)
                index--;
        }

        #endregion

        // =================================================
        #region General Methods

        public
        object GetAttribute(StringAttribute attribute)
        {
			object value = null;

			// Later matching ranges overwrite earlier ones. Example: [0,5] bold=A then [2,3]
			// bold=B gives B at index 2, A at index 4 and null at index 6.
			foreach (AttributeRange range in astr.Attributes) {
				if (index >= range.beginIndex &&
					index <= range.endIndex   &&
					range.attributes.Contains(attribute)) {
					value = range.attributes[attribute];
				}
			}

            return value;
        }

        public
        int GetRangeStart(StringAttribute attribute)
        {
			// -1 means no covering range holds the attribute; GetRangeEnd follows the same
			// last-wins rule, so both describe the same range.
			int rangeStart = -1;

			foreach (AttributeRange range in astr.Attributes) {
				if (index >= range.beginIndex &&
					index <= range.endIndex   &&
					range.attributes.Contains(attribute)) {
					rangeStart = range.beginIndex;
				}
			}

			return rangeStart;
        }

        public int GetRangeEnd(StringAttribute attribute)
        {
			int rangeEnd = -1;

			foreach (AttributeRange range in astr.Attributes) {
				if (index >= range.beginIndex &&
					index <= range.endIndex   &&
					range.attributes.Contains(attribute)) {
					rangeEnd = range.endIndex;
				}
			}

			return rangeEnd;
        }
        
        public ArrayList GetAttributes()
        {
			// Stays null, not empty, when no range covers the cursor; a key held by several
			// covering ranges is added once per range.
			ArrayList retList = null;

			foreach (AttributeRange range in astr.Attributes) {
				if (index >= range.beginIndex &&
					index <= range.endIndex) {
					if (retList == null)
						retList = new ArrayList();
					retList.AddRange(range.attributes.Keys);
				}
			}

			return retList;
        }

        #endregion

		// =================================================
        #region Member Variables

        private int index;
        private AttributedString astr;
        
        #endregion
    }
}
