/*
 * Keeps a definition per persisted type: its table name and how each field maps to a column.
 * Definitions can be saved to and loaded from XML. A type's definition holds one field collection
 * for the type itself and one for each base class up the chain. Field entries are created the
 * first time their name is requested and stay ignored until a mapping is applied. Mappings come
 * either from TableMapAttribute and FieldMapAttribute through LoadDefaultValues, or from a
 * typedefs XML document through FromXml, which resolves types by assembly-qualified name.
 */
using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Xml;

namespace Dradetix.DataAccessLayer
{
	public class TypePersistanceDefinitionCollection : System.Collections.CollectionBase, ITypePersistanceDefinitionCollection
	{
		#region TypePersistanceDefinition
		private class TypePersistanceDefinition: ITypePersistanceDefinition
		{
			#region FieldPersistedDefinitionCollectionLookup
			/// <summary>
			/// Maps each class in the inheritance chain to its field collection; adding the same
			/// type twice throws, as Hashtable.Add does.
			/// </summary>
			private class FieldPersistedDefinitionCollectionLookup: System.Collections.DictionaryBase
			{
				public FieldPersistedDefinitionCollectionLookup(){}

				public void Add( Type type )
				{
					InnerHashtable.Add( type, new TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection( type ) );
				}
				public TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection this[ Type type ]
				{
					get
					{
						return (TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection) InnerHashtable[ type ];
					}
				}

				/// <summary>
				/// The array follows Hashtable enumeration order, not inheritance order.
				/// </summary>
				public TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection[] ToArray()
				{
					TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection[] col = new TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection[ InnerHashtable.Count ];
					InnerHashtable.Values.CopyTo( col, 0 );
					return col;
				}
			}
			#endregion

			#region FieldPersistedDefinitionCollection
			private class FieldPersistedDefinitionCollection : System.Collections.CollectionBase, IFieldPersistedDefinitionCollection
			{
				/// <summary>
				/// Indexes InnerList by variable name; the indexer and OnClearComplete update both
				/// together.
				/// </summary>
				private Hashtable mFieldLookup;
				private Type mDefiningType;

				public FieldPersistedDefinitionCollection( Type definingType )
				{
					mFieldLookup = new Hashtable();
					mDefiningType = definingType;
				}

				/// <summary>
				/// Get-or-create: reading an unknown name adds a new, ignored definition, so call
				/// IsDefined to test for a name without adding it.
				/// </summary>
				public IFieldPersistedDefinition this[ string variableName ]
				{
					get
					{
						IFieldPersistedDefinition fld = (IFieldPersistedDefinition) mFieldLookup[ variableName ];
						if( fld == null ) 
						{ 
							fld = new TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinition( variableName, this );
							mFieldLookup.Add( variableName, fld );
							InnerList.Add( fld );
						}
						return fld;
					}
				}

				public IFieldPersistedDefinition[] ToArray()
				{
					return (IFieldPersistedDefinition[]) InnerList.ToArray( typeof( IFieldPersistedDefinition ) );
				}

				public bool IsDefined( string variableName )
				{
					return mFieldLookup.ContainsKey( variableName );
				}

				public Type DefiningType{ get{ return mDefiningType; } }

				/// <summary>
				/// CollectionBase.Clear empties InnerList, and the name index is emptied here to
				/// match it.
				/// </summary>
				protected override void OnClearComplete()
				{
					base.OnClearComplete ();
					mFieldLookup.Clear();
				}
			}
			#endregion

			#region FieldPersistedDefinition
			private class FieldPersistedDefinition: IFieldPersistedDefinition
			{
				private string mVariableName;
				private TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection mOwner;
				/// <summary>
				/// A new field starts ignored with no column, so only fields that receive a mapping
				/// take part.
				/// </summary>
				private bool mIgnored = true;
				private string mFieldInTable = string.Empty;
				/// <summary>
				/// null means no null equivalent is defined; the property shows that state as the
				/// text "(null)".
				/// </summary>
				private string mNullEquivalent = null;
				private bool mIsReadOnly = false;

				public FieldPersistedDefinition( string variableName, TypePersistanceDefinitionCollection.TypePersistanceDefinition.FieldPersistedDefinitionCollection owner )
				{
					mVariableName = variableName;
					mOwner = owner;
				}

				public bool Ignored
				{
					get{ return mIgnored; }
					set{ mIgnored = value; }
				}
				public string FieldInTable
				{
					get{ return mFieldInTable; }
					set
					{ 
						if( value == null ) 
							mFieldInTable = string.Empty; 
						else 
							mFieldInTable = value; 
					}
				}
				public string VariableName{ get{ return mVariableName; } }

				public Type DefiningType{ get{ return mOwner.DefiningType; } }

				public IFieldPersistedDefinitionCollection Owner{ get{ return mOwner; } }

				public bool ReadOnly
				{
					get{ return mIsReadOnly;  }
					set{ mIsReadOnly = value; }
				}

				/// <summary>
				/// Setting "(null)" clears the value and the getter returns "(null)" when none is
				/// set, so the text round-trips through XML. Setting "0" makes IsNullValueDefined
				/// true, and setting "(null)" makes it false again.
				/// </summary>
				public string NullEquivalent
				{
					get
					{ 
						if( mNullEquivalent == null ) 
							return "(null)"; 
						else 
							return mNullEquivalent; 
					}
					set 
					{ 
						if( value == "(null)" ) 
							mNullEquivalent = null; 
						else 
							mNullEquivalent = value; 
					}
				}
				public bool IsNullValueDefined{ get{ return mNullEquivalent != null; } }

				public override string ToString()
				{
					return string.Format( "{0} [Ignored: {1}] [TableField: {2}] [ReadOnly: {3}] [NullValue: {4}]", 
						mVariableName,
						mIgnored,
						mFieldInTable,
						mIsReadOnly,
						mNullEquivalent == null ? "(null)": mNullEquivalent);
				}				
			}
			#endregion


			private Type mPersistedType;
			private string mPersistedTypeName;

			private FieldPersistedDefinitionCollectionLookup mLookup;

			/// <summary>
			/// Type.GetType returns null for an unresolvable name, and the Type constructor then
			/// throws NullReferenceException when it reads FullName.
			/// </summary>
			public TypePersistanceDefinition( string persistedTypeName ) : this( Type.GetType( persistedTypeName ) ){}

			private string mTableName = string.Empty;

			public TypePersistanceDefinition( Type persistedType )
			{
				mPersistedType = persistedType;
				// The stored form is the full type name plus the simple assembly name, such as
				// "Ns.Order, Orders", which is what ToXml writes as the typedef type.
				mPersistedTypeName = mPersistedType.FullName + ", " + mPersistedType.Assembly.GetName().Name;
				mLookup = new FieldPersistedDefinitionCollectionLookup();
				// Creates one field collection for each class from the persisted type up to and
				// including System.Object.
				for( Type t = mPersistedType; t != null; t = t.BaseType )
					mLookup.Add( t );
			}
			public string TableName
			{
				get{ return mTableName; }
				set
				{ 
					if( value == null ) 
						mTableName = string.Empty; 
					else 
						mTableName = value; 
				}
			}
			public Type PersistedType{ get{ return mPersistedType; } }
			public string PersistedTypeName{ get{ return mPersistedTypeName; } }

			public void LoadDefaultValues()
			{
				LoadDefaultValues( true );
			}
			public void LoadDefaultValues( bool overwriteExistingDefinition )
			{
				// With inherit set to true, a TableMapAttribute on a base class also counts. The
				// first table name of the first attribute becomes TableName, and with no attribute
				// the current TableName is kept.
				TableMapAttribute[] attributes = (TableMapAttribute[]) mPersistedType.GetCustomAttributes( typeof( TableMapAttribute ), true );

				if( attributes.Length != 0 )
				{
					TableMapAttribute mapping = attributes[0];
					TableName = mapping.TableNames[0];
				}
				// Overwriting rebuilds every field collection empty, which drops settings loaded
				// earlier (for example from XML). Without it, fields already defined keep their
				// settings and only new ones are filled from attributes.
				if( overwriteExistingDefinition )
				{
					mLookup.Clear();
					for( Type t = mPersistedType; t != null; t = t.BaseType )
						mLookup.Add( t );
				}
				foreach( FieldPersistedDefinitionCollection col in mLookup.ToArray() )
				{
					IFieldPersistedDefinitionCollection currentCol = this.Field( col.DefiningType );
					foreach( FieldInfo field in col.DefiningType.GetFields(  FieldMapAttribute.BINDING_FLAGS ) )
					{
						// An already defined field is skipped so its current settings survive when
						// not overwriting.
						if( currentCol.IsDefined( field.Name ) )
							continue;
						
						// The indexer creates the entry, so every field found gets a definition,
						// and it stays ignored unless the field carries a FieldMapAttribute.
						FieldPersistedDefinition fieldDef = (FieldPersistedDefinition) currentCol[ field.Name ];
						FieldMapAttribute[] attributes2 = (FieldMapAttribute[]) field.GetCustomAttributes( typeof( FieldMapAttribute ), true );
						if( attributes2.Length != 0 )
						{
							FieldMapAttribute mapping = attributes2[0];

							fieldDef.FieldInTable = mapping.FieldName;
							if( mapping.IsNullValueDefined )
								fieldDef.NullEquivalent = mapping.NullValue.ToString();

							fieldDef.ReadOnly = mapping.ReadOnly;

							fieldDef.Ignored = false;
						}
					}
				}
			}

			public IFieldPersistedDefinitionCollection Field( Type definingType )
			{
				// A type outside the persisted type's chain gives null, because the Hashtable
				// indexer returns null for a missing key.
				return mLookup[ definingType ];
			}

			public IFieldPersistedDefinitionCollection[] Fields()
			{
				return mLookup.ToArray();
			}

			public IFieldPersistedDefinition[] GetAllFields()
			{
				ArrayList holder = new ArrayList();
				foreach( IFieldPersistedDefinitionCollection fields in this.Fields() )
					holder.AddRange( fields.ToArray() );

				return (IFieldPersistedDefinition[]) holder.ToArray( typeof( IFieldPersistedDefinition ) );
			}
		}
		#endregion
		
		private Hashtable mTypeLookup;
		
		public TypePersistanceDefinitionCollection()
		{
			mTypeLookup = new Hashtable();
			// The static flag means the handler is attached once, bound to whichever instance is
			// created first.
			if( !mHasResolver )
			{
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
				mHasResolver = true;
			}
		}	

		/// <summary>
		/// Removes the definition from both the list and the type index, keyed by its
		/// PersistedType.
		/// </summary>
		public void Remove( ITypePersistanceDefinition definition )
		{
			this.InnerList.Remove( definition );
			this.mTypeLookup.Remove( definition.PersistedType );
		}
		/// <summary>
		/// Get-or-create by type, adding the new definition to both the index and the list; use
		/// IsDefined to test without creating one.
		/// </summary>
		public ITypePersistanceDefinition this[ Type persistedType ]
		{
			get
			{
				TypePersistanceDefinition result = (TypePersistanceDefinition) mTypeLookup[ persistedType ];
				if( result == null )
				{
					result = new TypePersistanceDefinition( persistedType );
					mTypeLookup.Add( persistedType, result );
					this.InnerList.Add( result );
				}
				return result;
			}
		}
		public ITypePersistanceDefinition this[ string persistedTypeName ]
		{
			get
			{
				// An unresolvable name throws TypeNotFoundException instead of returning null.
				Type t = System.Type.GetType( persistedTypeName );
				if( t == null )
					throw new TypeNotFoundException( persistedTypeName );

				return this[ t ];
			}
		}

		public ITypePersistanceDefinition[] ToArray()
		{
			return (ITypePersistanceDefinition[]) this.InnerList.ToArray( typeof( ITypePersistanceDefinition ) );
		}
		public bool IsDefined( Type persistedType )
		{
			return mTypeLookup.ContainsKey( persistedType );
		}
		/// <summary>
		/// Returns false, rather than throwing, for a name that does not resolve.
		/// </summary>
		public bool IsDefined( string persistedTypeName )
		{
			Type t = Type.GetType( persistedTypeName );
			return t != null && this.IsDefined( t );
		}

		public void ToXml( string fileName )
		{
			FileStream output = File.Create(fileName );
			try{ ToXml( output ); }finally{ output.Close(); }
		}
		public void FromXml( string fileName )
		{
			FileStream input = File.OpenRead( fileName );
			try{ FromXml( input );}finally{ input.Close(); }
		}

		/// <summary>
		/// Writes a typedefs &gt; typedef &gt; fieldDefs &gt; fieldDef layout, which is what
		/// FromXml reads back. The writer is flushed but not closed, so the stream stays open for
		/// the caller.
		/// </summary>
		public void ToXml( Stream output )
		{
			XmlTextWriter writer = new XmlTextWriter( output, System.Text.Encoding.ASCII );
			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement( "typedefs" );

			foreach( TypePersistanceDefinition def in this.InnerList )
			{
				writer.WriteStartElement( "typedef" );
				writer.WriteAttributeString( "type", def.PersistedTypeName );
				writer.WriteAttributeString( "table", def.TableName );

				foreach( IFieldPersistedDefinitionCollection fieldCollection in def.Fields() )
				{
					writer.WriteStartElement( "fieldDefs" );
					writer.WriteAttributeString( "type", fieldCollection.DefiningType.FullName + ", " + fieldCollection.DefiningType.Assembly.GetName().Name );
					foreach( IFieldPersistedDefinition fieldDef in fieldCollection.ToArray() )
					{
						writer.WriteStartElement( "fieldDef" );

						writer.WriteAttributeString( "variable", fieldDef.VariableName );
						writer.WriteAttributeString( "column", fieldDef.FieldInTable );
						// bool.ToString writes "True" or "False", and FromXml compares these
						// case-insensitively.
						writer.WriteAttributeString( "ignore", fieldDef.Ignored.ToString() );
						writer.WriteAttributeString( "readonly", fieldDef.ReadOnly.ToString() );
						// The getter returns "(null)" when no value is set, so this attribute is
						// always written; on load the setter turns "(null)" back into no value.
						if( fieldDef.NullEquivalent != null )
							writer.WriteAttributeString( "nullEquivalent", fieldDef.NullEquivalent );

						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.Flush();
		}
		public void FromXml( Stream input )
		{
			XmlDocument doc = new XmlDocument();
			// A null resolver keeps loading from fetching external resources, such as DTDs, that
			// the document references.
			doc.XmlResolver = null;
			doc.Load( input );

			foreach( XmlElement tdNode in doc.SelectNodes( "typedefs/typedef" ) )
			{
				string type = tdNode.GetAttribute( "type" );
				// The type must resolve, otherwise TypeNotFoundException is thrown; an absent
				// definition is created. Existing field settings are not reset, so a load merges
				// over what is already there.
				TypePersistanceDefinition typeDef = (TypePersistanceDefinition) this[ type ];
				typeDef.TableName = tdNode.GetAttribute( "table" );

				foreach( XmlElement ft in tdNode.SelectNodes( "fieldDefs" ) )
				{
					string ctype = ft.GetAttribute( "type" );

					// An empty fieldDefs type falls back to the persisted type itself, and an
					// unresolvable one skips that whole group with a console message.
					Type definingType = typeDef.PersistedType;
                    if (ctype != string.Empty)
                    {
						definingType = Type.GetType( ctype );
						if( definingType == null )
						{
							System.Console.WriteLine( "Skipping type " + ctype );
							continue;
						}
                    }

					foreach( XmlElement fd in ft.SelectNodes( "fieldDef" ) )
					{
						// Ignored entries are not read, and a freshly created entry is already
						// ignored by default.
						if( fd.GetAttribute( "ignore" ).ToLower() == "true" )
							continue;

						// Field returns null for a defining type outside this type's chain, in
						// which case this line throws NullReferenceException.
						IFieldPersistedDefinition fieldTypeDef = typeDef.Field( definingType )[ fd.GetAttribute( "variable" ) ];

						fieldTypeDef.FieldInTable = fd.GetAttribute( "column" );
						fieldTypeDef.ReadOnly = ( fd.GetAttribute( "readonly" ).ToLower() == "true" );
						if( fd.HasAttribute( "nullEquivalent" ) )
							fieldTypeDef.NullEquivalent = fd.GetAttribute( "nullEquivalent" );

						// Any entry read from the file becomes active.
						fieldTypeDef.Ignored = false;
					}
				}
			}
		}
		
		/// <summary>
		/// Clears the type index as well, so the index matches the emptied list.
		/// </summary>
		protected override void OnClearComplete()
		{
			base.OnClearComplete ();
			mTypeLookup.Clear();
		}

		private static bool mHasResolver = false;

		/// <summary>
		/// Matches only when the requested name exactly equals the simple name of an already loaded
		/// assembly; otherwise it returns null and resolution fails.
		/// </summary>
		private System.Reflection.Assembly OnAssemblyResolve( object sender, ResolveEventArgs args )
		{
			foreach (System.Reflection.Assembly assm in AppDomain.CurrentDomain.GetAssemblies())
			{
				if( assm.GetName().Name == args.Name )
					return assm;
			}
			return null;
		}
	}
}
