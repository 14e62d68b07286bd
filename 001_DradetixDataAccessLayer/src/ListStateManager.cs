/*
 * Keeps cloned snapshots of list items so that later changes to the list can be detected. Set
 * clones each item and gives it a Token equal to its position, and that token indexes the snapshot
 * list; AcceptChanges and Clear then update or blank single slots. GetDifference walks a current
 * list and sorts items into added (negative token), changed (WasModified against the snapshot) and
 * deleted (snapshot slots that no item marked). Field-by-field comparison is done by nested
 * comparers, each built once per Type or per mapping definition and cached in a table shared by
 * all instances.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	[Serializable]
	public class ListStateManager
	{
		/// <summary>
		/// Clones of the items, indexed by each item's Token; a slot becomes null after Clear.
		/// </summary>
		private ArrayList mOriginal;
		/// <summary>
		/// Shared by all instances and keyed either by a Type or by a mapping definition object, so
		/// both kinds of key live in this one table.
		/// </summary>
		private static readonly HybridDictionary mComparerLookup= new HybridDictionary();
		/// <summary>
		/// Tolerance for double and float fields; for example 1.0 and 1.0000000001 differ by 1e-10
		/// and count as equal.
		/// </summary>
		private const double MATH_TOLLARENCE= 0.000000001;

		/// <summary>
		/// With a mapping definition the fields come from it; otherwise they come from the
		/// attribute-marked fields of o1's runtime type, so o1 must not be null.
		/// </summary>
		public static bool MemberwiseCompare(object o1, object o2, ITypePersistanceDefinition fieldMappings)
		{
			MemberwiseTypeComparer mc;
			if (fieldMappings == null)
				mc= GetMemberTypeComparer(o1.GetType());
			else
				mc= GetMemberTypeComparer(fieldMappings);
			return mc.Compare(o1, o2);
		}
		
		/// <summary>
		/// Builds the comparer on the first request for this definition and reuses it afterwards.
		/// </summary>
		private static MemberwiseTypeComparer GetMemberTypeComparer(ITypePersistanceDefinition fieldMappings)
		{
			MemberwiseTypeComparer mc= (MemberwiseTypeComparer)mComparerLookup[fieldMappings];
			if (mc == null)
			{
				mc= new MemberwiseTypeComparer(fieldMappings.PersistedType, fieldMappings);
				mComparerLookup.Add(fieldMappings, mc);
			}
			return mc;
		}

		private static MemberwiseTypeComparer GetMemberTypeComparer(Type type)
		{
			MemberwiseTypeComparer mc= (MemberwiseTypeComparer)mComparerLookup[type];
			if (mc == null)
			{
				mc= new MemberwiseTypeComparer(type);
				mComparerLookup.Add(type, mc);
			}
			return mc;
		}
		
		/// <summary>
		/// Holds the fields to compare for one type, chosen once in the constructor by reflection,
		/// and compares or diffs two instances by reading only those fields.
		/// </summary>
		private sealed class MemberwiseTypeComparer
		{
			private Type mComparerType;
			private FieldInfo[] mFieldList;
			private int mFieldCount;
			
			public MemberwiseTypeComparer(Type comparerType, ITypePersistanceDefinition fieldMappings)
			{
				mComparerType= comparerType;
				// Starts from all public and non-public instance fields the type reports, then
				// filters them below.
				mFieldList= mComparerType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				ArrayList fields= new ArrayList();
				IFieldPersistedDefinitionCollection ifpd= null;
				
				if (fieldMappings != null)
					ifpd= fieldMappings.Field(comparerType);
				
				for (int i= 0; i < mFieldList.Length; i++)
				{
					// Without mappings, a field is compared only if it carries FieldMapAttribute
					// and that attribute is not ReadOnly.
					if (ifpd == null)
					{
						Object[] o= mFieldList[i].GetCustomAttributes(typeof(FieldMapAttribute), true);
						if (o.Length > 0 && ! ((FieldMapAttribute) o[0]).ReadOnly)
							fields.Add(mFieldList[i]);
					}
					else
					{
						// With mappings, each field is looked up by name in the definition and
						// kept unless it is Ignored or ReadOnly.
						IFieldPersistedDefinition fpdi= ifpd[mFieldList[i].Name];
						if (! fpdi.Ignored && ! fpdi.ReadOnly)
							fields.Add(mFieldList[i]);
					}
				}
				
				mFieldList= (FieldInfo[]) fields.ToArray(typeof(FieldInfo));
				mFieldCount= mFieldList.Length;
			}
			
			public MemberwiseTypeComparer(Type comparerType): this(comparerType, null)
			{
			}

			public Type ComparerType
			{
				get
				{
					return mComparerType;
				}
			}
			
			public bool Compare(object o1, object o2)
			{
				// Both objects must have exactly this runtime type; a subclass instance makes the
				// pair unequal.
				if (o1.GetType() != mComparerType || o2.GetType() != mComparerType)
					return false;
				
				for (int i= 0; i < mFieldCount; i++)
				{
					object o1Value= mFieldList[i].GetValue(o1);
					object o2Value= mFieldList[i].GetValue(o2);
					// This reference check catches two nulls and the same instance; boxed values
					// usually differ here and fall through to the tolerance checks or Equals.
					if (o1Value == o2Value)
						continue;
					else
						if (o1Value == null || o2Value == null)
						return false;
					else
						if (mFieldList[i].FieldType == typeof(double))
					{
						if (Math.Abs((double)o1Value-(double)o2Value) > MATH_TOLLARENCE)
							return false;
					}
					else
						if (mFieldList[i].FieldType == typeof(float))
					{
						// A float difference is checked against the same double tolerance.
						if (Math.Abs((float)o1Value-(float)o2Value) > MATH_TOLLARENCE)
							return false;
					}
					else if (! o1Value.Equals(o2Value))
					{
						return false;
					}
				}
				
				return true;
			}

			/// <summary>
			/// Unlike Compare, this collects the name of every differing field instead of stopping
			/// at the first one, and it uses plain Equals with no tolerance and no type check.
			/// </summary>
			public string[] GetChangedFields(object o1, object o2)
			{
				ArrayList changed= new ArrayList();
				for (int i= 0; i < mFieldCount; i++)
				{
					object o1Value= mFieldList[i].GetValue(o1);
					object o2Value= mFieldList[i].GetValue(o2);
					if (o1Value == o2Value)
						continue;
					else
						if (o1Value == null || o2Value == null)
						changed.Add(mFieldList[i].Name);
					else
						if (! o1Value.Equals(o2Value))
						changed.Add(mFieldList[i].Name);
				}
				
				return (string[])changed.ToArray(typeof(string));
			}

			public string[] GetFields()
			{
				string[] ary= new string[mFieldCount];
				for (int i= 0; i < mFieldCount; i++)
					ary[i]= mFieldList[i].Name;
				return ary;
			}
		}

		public ListStateManager()
		{
			mOriginal= new ArrayList();
		}

		public void ClearAll()
		{
			mOriginal.Clear();
		}

		/// <summary>
		/// Blanking the slot stops GetDifference from reporting this item as deleted.
		/// </summary>
		public void Clear(IChangeLogable item)
		{
			if (item.Token == DEFINITIONS.NOT_INITIALIZED)
				return;
			mOriginal[item.Token]= null;
		}
		
		/// <summary>
		/// Replaces the whole snapshot; the item at position i gets token i, and wrapper items have
		/// their proxy object tracked instead.
		/// </summary>
		public void Set(IList list)
		{
			mOriginal= new ArrayList(list.Count);
			for(int i= 0; i < list.Count; i++)
			{
				IChangeLogable cl;
				if (list[i] is ISupportsChangeLogable)
					cl= ((ISupportsChangeLogable)list[i]).ProxyObject;
				else
					cl= (IChangeLogable)list[i];
				cl.Token= i;
				mOriginal.Add(cl.Clone());
			}
		}

		public string[] GetChangedFields(IChangeLogable item)
		{
			string[] value= EMPTY_RESULT;
			MemberwiseTypeComparer mc= GetMemberTypeComparer(item.GetType());
			// An uninitialized token means the item was never snapshotted, so every compared field
			// is reported as changed.
			if (item.Token == DEFINITIONS.NOT_INITIALIZED)
				value= mc.GetFields();
			else
				value= mc.GetChangedFields(item, mOriginal[item.Token]);
			return value;
		}

		public object GetOriginal(IChangeLogable item)
		{
			if (item.Token == DEFINITIONS.NOT_INITIALIZED)
				return null;
			else
				return mOriginal[item.Token];
		}

		public void AcceptChanges(IChangeLogable item)
		{
			// A new item takes the next token; the slot it was appended into is then overwritten
			// with a clone, like every accepted item.
			if (item.Token == DEFINITIONS.NOT_INITIALIZED)
			{
				item.Token= mOriginal.Count;
				mOriginal.Add(item);
			}
			mOriginal[item.Token]= item.Clone();
		}

		public ListChangedResults GetDifference(IList list)
		{
			return GetDifference(list, null);
		}
		
		private static readonly string[] EMPTY_RESULT= new string[0];
		public ListChangedResults GetDifference(IList list, ITypePersistanceDefinition fieldMappings)
		{
			Hashtable processed= new Hashtable();
			ArrayList deleted= new ArrayList();
			ArrayList added= new ArrayList();
			ArrayList unchanged= new ArrayList();
			ArrayList changed= new ArrayList();
			ArrayList changedOriginal= new ArrayList();


			// With no snapshot, every list item counts as added.
			if (mOriginal == null || mOriginal.Count == 0)
			{
				added.AddRange(list);
			}
			else
			{
				IChangeLogable[] iclArray= new IChangeLogable[list.Count];
				// The first element decides the handling: if it is a wrapper, all elements are
				// treated as wrappers. An empty list takes this branch, and the loop does nothing.
				if (iclArray.Length == 0  || list[0] is ISupportsChangeLogable)
					for (int i= 0; i < list.Count; i++)
					iclArray[i]= ((ISupportsChangeLogable)list[i]).ProxyObject;
				else
					list.CopyTo(iclArray, 0);
				// marked[t] becomes true when an item holding token t is still present in the
				// list.
				bool[] marked= new bool[mOriginal.Count];
				for (int i= 0; i < marked.Length; i++)
					marked[i]= false;
				
				for (int i= 0; i < iclArray.Length; i++)
				{
					// A reference that appears twice in the list is handled only once.
					if (! processed.Contains(iclArray[i]))
					{
						processed.Add(iclArray[i], null);
						if (iclArray[i].Token < 0)
						{
							// The result lists hold the list's own entries, wrappers included,
							// while changedOriginal holds the snapshot clones in the same order as
							// changed.
							added.Add(list[i]);
						}
						else if (iclArray[i].WasModified(mOriginal[iclArray[i].Token], fieldMappings))
						{
							changed.Add(list[i]);
							changedOriginal.Add(mOriginal[iclArray[i].Token]);
							marked[iclArray[i].Token]= true;
						}
						else
							marked[iclArray[i].Token]= true;
					}
				}

				// Unmarked non-null slots are deletions; with a snapshot of 3 items and a list
				// holding tokens 0 and 2, slot 1 is reported deleted.
				for (int i= 0; i < marked.Length; i++)
					if (! marked[i] && mOriginal[i] != null)
					deleted.Add(mOriginal[i]);
			}

			return new ListChangedResults(added.ToArray(), deleted.ToArray(), changed.ToArray(), changedOriginal.ToArray());
		}
	}

}
