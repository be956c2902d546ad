/*
 * Reads XML either into a storage node or into a Hashtable of result name/value pairs, from a
 * string or a stream. The script-exported methods wrap the public ones, and the node variants
 * first turn an IStorageNode into its non-volatile provider. Every variant logs failures with the
 * caller's error message instead of throwing.
 */
using System;
using System.Collections;
using ValsaVio.Client;
using System.IO;
using System.Xml;

namespace ValsaVio.Client.Network
{
	/// <summary>
	/// StoreXMLParser: Implements IDataParser. This parser is similar to the TextSegmentedParaser, 
	/// in that this is capable of parsing headers and responses even if they are not specified in 
	/// the XML. Useful for parsing XMLs from various places in ValsaVio.
	/// </summary>
	[ValsaVio.Runtime.Interop.ScriptExport]
	public class StoreXMLParser : IDataParser
	{
		[ValsaVio.Runtime.Interop.ScriptExport]
		public bool ParseString(ValsaVio.Client.IStorageNode node, string data, string error_message)
		{
			// A node that is not a StorageNode becomes null through the as-cast before the lookup.
			return this.Parse((IStorageProvider)Storage.GetNonVolatileReferenceFromNode(node as StorageNode), data, error_message);
		}

		/// <summary>
		/// Returns true only when ReadNode finishes, passing the reader every flag except
		/// HiddenData and ReadOnlyData.
		/// </summary>
		public bool Parse(ValsaVio.Client.IStorageProvider node, string data, string error_message)
		{
			bool status = false;
			XmlStorageNodeReader reader = null;
			try
			{
				StorageNodeSerializationSettings settings = StorageNodeSerializationSettings.AllFlags ^ 
					StorageNodeSerializationSettings.HiddenData ^
					StorageNodeSerializationSettings.ReadOnlyData;

				reader = new XmlStorageNodeReader(PathUtil.StringAsStream(data), ClientStore.Store, settings);
				reader.ReadNode (node);
                
				status = true;
			}
			catch (Exception e)
			{
				Diagnostics.LOG.WARN (e, "[StoreXMLParser] Parse failed. " + error_message);
			}
			finally
			{
				if (reader != null)
					reader.Close ();
			}

			return status;
		}

		[ValsaVio.Runtime.Interop.ScriptExport]
		public bool ParseStream(ValsaVio.Client.IStorageNode node, Stream data, string error_message)
		{
			return this.Parse((IStorageProvider)Storage.GetNonVolatileReferenceFromNode(node as StorageNode), data, error_message);
		}

		/// <summary>
		/// Unlike the string overload, this closes the caller's stream in every case, so the stream
		/// must not be used afterwards.
		/// </summary>
		public bool Parse(ValsaVio.Client.IStorageProvider node, Stream data, string error_message)
		{
			bool status = false;
			XmlStorageNodeReader reader = null;
			try
			{
				StorageNodeSerializationSettings settings = StorageNodeSerializationSettings.AllFlags ^ 
					StorageNodeSerializationSettings.HiddenData ^
					StorageNodeSerializationSettings.ReadOnlyData;

				reader = new XmlStorageNodeReader(data, ClientStore.Store, settings);
				reader.ReadNode (node);

				status = true;
			}
			catch (Exception e)
			{
				Diagnostics.LOG.WARN (e, "[StoreXMLParser] Parse failed. " + error_message);
			}
			finally
			{
				if (data != null)
					data.Close ();

				if (reader != null)
					reader.Close ();
			}

			return status;
		}

		[ValsaVio.Runtime.Interop.ScriptExport]
		public System.Collections.Hashtable ParseStringToHashtable(string data, string error_message)
		{
			return ParseToHashtable(data, error_message);
		}

		/// <summary>
		/// Pairs each result element's name attribute (element name matched in any case) with the
		/// next non-empty text node, so &lt;result name="a"&gt;1&lt;/result&gt; gives a=1. A result
		/// with empty text leaves its name pending, and the next text anywhere becomes its value. A
		/// repeated name makes Add throw, which is logged, and the pairs read so far are returned.
		/// </summary>
		public System.Collections.Hashtable ParseToHashtable(string data, string error_message)
		{
			Hashtable response_xml_hashtable = new Hashtable();
			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(PathUtil.StringAsStream(data));
				// A null resolver stops the reader from resolving external resources such as a
				// DTD.
				reader.XmlResolver = null;
				string name = "";
				string value = "";

				while(reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "result" && reader.GetAttribute("name") != null)
						name = reader.GetAttribute("name");

					if (reader.NodeType == XmlNodeType.Text && name != "")
						value = reader.Value;

					if (name != "" && value != "")
					{
						response_xml_hashtable.Add(name, value);
						name = "";
						value = "";
					}
				}
			}
			catch(Exception e)
			{
				Diagnostics.LOG.WARN (e, "[StoreXMLParser] Parse failed. " + error_message);
			}
			finally
			{
				if(reader != null)
					reader.Close();
			}

			return response_xml_hashtable;
		}

		[ValsaVio.Runtime.Interop.ScriptExport]
		public System.Collections.Hashtable ParseStreamToHashtable(Stream data, string error_message)
		{
			return ParseToHashtable(data, error_message);
		}

		/// <summary>
		/// Uses the same pairing as the string overload, but closes the caller's stream in every
		/// case.
		/// </summary>
		public System.Collections.Hashtable ParseToHashtable(Stream data, string error_message)
		{
			Hashtable response_xml_hashtable = new Hashtable();
			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(data);
				reader.XmlResolver = null;
				string name = "";
				string value = "";
				
				while(reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower() == "result" && reader.GetAttribute("name") != null)
						name = reader.GetAttribute("name");

					if (reader.NodeType == XmlNodeType.Text && name != "")
						value = reader.Value;

					if (name != "" && value != "")
					{
						response_xml_hashtable.Add(name, value);
						name = "";
						value = "";
					}
				}
			}
			catch(Exception e)
			{
				Diagnostics.LOG.WARN (e, "[StoreXMLParser] Parse failed. " + error_message);
			}
			finally
			{
				if (data != null)
					data.Close ();

				if(reader != null)
					reader.Close();
			}

			return response_xml_hashtable;
		}
	}
}
