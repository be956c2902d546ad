/*
 * Maps sync states between the enum and the string form that is stored in node metadata, such as
 * the "node_sync_status" value NodeSyncManager reads before merging. Each enum member has its own
 * string and converts back to itself. Null or unrecognised strings become SYNC_NODE_STATE_UNKNOWN.
 */
using System;

namespace ValsaVio.Client.Network.Manifest {
	public class NodeSyncStates {
		public enum SyncStateEnum {
			/// <summary>
			/// Only UNKNOWN has an explicit value, so the rest count up from 0 to 8. That makes
			/// default(SyncStateEnum) equal to NOT_ENQUEUED, not UNKNOWN.
			/// </summary>
			SYNC_NODE_STATE_UNKNOWN = -1,
			SYNC_NODE_NOT_ENQUEUED,
			SYNC_NODE_ENQUEUED,
			SYNC_NODE_STARTED,
			SYNC_NODE_PARSING,
			SYNC_NODE_COMPLETED,
			SYNC_CHILD_NODES_COMPLETED,
			SYNC_CHILD_NODES_NOT_COMPLETED,
			SYNC_NODE_SUCCEEDED,
			SYNC_NODE_FAILED
		}

		public const string STRING_SYNC_NODE_STATE_UNKNOWN = "NSO.unknown";
		public const string STRING_SYNC_NODE_NOT_ENQUEUED = "NSO.not_enqueued";
		public const string STRING_SYNC_NODE_ENQUEUED = "NSO.enqueued";
		public const string STRING_SYNC_NODE_STARTED =  "NSO.sync_started";
		public const string STRING_SYNC_NODE_COMPLETED =  "NSO.sync_node_completed";
		public const string STRING_SYNC_CHILD_NODES_COMPLETED =  "NSO.child_nodes_completed";
		public const string STRING_SYNC_CHILD_NODES_NOT_COMPLETED = "NSO.child_nodes_not_completed";
		public const string STRING_SYNC_NODE_PARSING =  "NSO.sync_parsing";
		/// <summary>
		/// These two strings are upper case, and string.Equals compares ordinally and
		/// case-sensitively, so "nso.sync_failed" would not parse as FAILED.
		/// </summary>
		public const string STRING_SYNC_NODE_SUCCEEDED =  "NSO.SYNC_SUCCEEDED";
		public const string STRING_SYNC_NODE_FAILED = "NSO.SYNC_FAILED";

		public static string getStringFromEnum(SyncStateEnum e) {
			switch(e) {
				case SyncStateEnum.SYNC_NODE_STATE_UNKNOWN 			:	return(STRING_SYNC_NODE_STATE_UNKNOWN);
				case SyncStateEnum.SYNC_NODE_NOT_ENQUEUED 			:	return(STRING_SYNC_NODE_NOT_ENQUEUED);
				case SyncStateEnum.SYNC_NODE_ENQUEUED 					:	return(STRING_SYNC_NODE_ENQUEUED);
				case SyncStateEnum.SYNC_NODE_STARTED 						:	return(STRING_SYNC_NODE_STARTED);
				case SyncStateEnum.SYNC_NODE_COMPLETED				 	:	return(STRING_SYNC_NODE_COMPLETED);
				case SyncStateEnum.SYNC_CHILD_NODES_COMPLETED		:	return(STRING_SYNC_CHILD_NODES_COMPLETED);
				case SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED	:	return(STRING_SYNC_CHILD_NODES_NOT_COMPLETED);
				case SyncStateEnum.SYNC_NODE_SUCCEEDED				 		:	return(STRING_SYNC_NODE_SUCCEEDED);
				case SyncStateEnum.SYNC_NODE_FAILED				 			:	return(STRING_SYNC_NODE_FAILED);
				case SyncStateEnum.SYNC_NODE_PARSING				 			:	return(STRING_SYNC_NODE_PARSING);
				// Reached only by integers cast into the enum outside its members, such as
				// (SyncStateEnum)42.
				default																					:   return(STRING_SYNC_NODE_STATE_UNKNOWN);
			}
		}

		public static SyncStateEnum getEnumFromString(string s) {
			// Tested first because calling s.Equals on a null string would throw.
			if(s==null)																	return(SyncStateEnum.SYNC_NODE_STATE_UNKNOWN);
			if(s.Equals(STRING_SYNC_NODE_NOT_ENQUEUED))						return(SyncStateEnum.SYNC_NODE_NOT_ENQUEUED);
			else if(s.Equals(STRING_SYNC_NODE_ENQUEUED))					return(SyncStateEnum.SYNC_NODE_ENQUEUED);
			else if(s.Equals(STRING_SYNC_NODE_STARTED))					  return(SyncStateEnum.SYNC_NODE_STARTED);
			else if(s.Equals(STRING_SYNC_NODE_COMPLETED))					return(SyncStateEnum.SYNC_NODE_COMPLETED);
			else if(s.Equals(STRING_SYNC_CHILD_NODES_COMPLETED))	return(SyncStateEnum.SYNC_CHILD_NODES_COMPLETED);
			else if(s.Equals(STRING_SYNC_CHILD_NODES_NOT_COMPLETED))	return(SyncStateEnum.SYNC_CHILD_NODES_NOT_COMPLETED);
			else if(s.Equals(STRING_SYNC_NODE_SUCCEEDED)) 				return(SyncStateEnum.SYNC_NODE_SUCCEEDED);
			else if(s.Equals(STRING_SYNC_NODE_FAILED))						return(SyncStateEnum.SYNC_NODE_FAILED);
			else if(s.Equals(STRING_SYNC_NODE_STATE_UNKNOWN))			return(SyncStateEnum.SYNC_NODE_STATE_UNKNOWN);
			else if(s.Equals(STRING_SYNC_NODE_PARSING))						return(SyncStateEnum.SYNC_NODE_PARSING);
			return(SyncStateEnum.SYNC_NODE_STATE_UNKNOWN);
		}
	}
}
