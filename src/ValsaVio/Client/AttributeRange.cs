/*
 * Pairs one attribute dictionary with the inclusive character range, beginIndex through endIndex,
 * that it covers.
 */
using System.Collections.Specialized;

namespace ValsaVio.Client
{
	internal struct AttributeRange
	{
		public HybridDictionary attributes;
		public int beginIndex, endIndex;

		public AttributeRange(HybridDictionary attributes, int beginIndex, int endIndex)
		{
			this.attributes = attributes;
			this.beginIndex = beginIndex;
			this.endIndex = endIndex;
		}
	}	
}
