/*
 * Holds the data-contract models for items, their columns and their references, plus two
 * attributes that each carry a column index. RSItemCollection turns its Items into a UTF-8 XML
 * string with DataContractSerializer and reads such a string back. Both directions register the
 * same extra known types. The Clone methods on RSItem and RSMetaItem build fresh column and
 * reference lists by cloning each entry. Column values and reference ID lists stay shared between
 * a clone and its source.
 */
using System;
using ALNEVIO.RSProduction.Framework.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Media;
using Module.ClientFramework;

namespace ALNEVIO.RSProduction.OfficeTools.Model
{
    /// <summary>
    /// Stores only the column index passed to its constructor; the index can be changed later
    /// through the setter.
    /// </summary>
    public class IsCaptionAttribute : Attribute
    {
        public IsCaptionAttribute( int columnIndex )
        {
            ColumnIndex = columnIndex;
        }
        public int ColumnIndex { get; set; }
    }
    public class IsExpressionAttribute : Attribute
    {
        public IsExpressionAttribute( int columnIndex )
        {
            ColumnIndex = columnIndex;
        }
        public int ColumnIndex { get; set; }
    }

    [DataContract]
    public class RSItemCollection
    {
        [DataMember]
        public IEnumerable<RSItem> Items { get; set; }

        /// <summary>
        /// Items is enumerated inside WriteObject, so a lazy sequence runs at that point, and any
        /// exception it throws surfaces from this call.
        /// </summary>
        public string Serialize()
        {
            DataContractSerializer serializer = new DataContractSerializer( this.GetType(), GetKnownTypes() );
            MemoryStream memoryStream = new MemoryStream();
            serializer.WriteObject( memoryStream, this);
            // GetBuffer returns the whole internal buffer, which can be longer than the data
            // written. Position, which sits at the end of the written bytes after WriteObject,
            // limits the decode to real output. For example, 300 bytes written into a 512-byte
            // buffer decode only the first 300.
            return Encoding.UTF8.GetString( memoryStream.GetBuffer(), 0, ( int )memoryStream.Position );
        }

        /// <summary>
        /// DataValue is typed as object, so the serializer must be told which concrete types may
        /// appear in it beyond those it infers. A new list is built on each call.
        /// </summary>
        private static List<Type> GetKnownTypes()
        {
            List<Type> types = new List<Type>();
            types.Add(typeof(Color));
            types.Add(typeof(DataRepositoryShared.RSHTMLString) );
            return types;
        }

        /// <summary>
        /// A null argument throws ArgumentNullException. Malformed XML makes ReadObject throw. The
        /// as cast yields null instead of throwing if the object read is not an RSItemCollection.
        /// </summary>
        public static RSItemCollection DeSerialize(string serialized)
        {
            if( serialized == null )
                throw new ArgumentNullException("serialized");

            // Uses the same known types as Serialize, so text written there can be read back here.
            DataContractSerializer serializer = new DataContractSerializer( typeof( RSItemCollection ), GetKnownTypes() );
            using( MemoryStream memoryStream = new MemoryStream( Encoding.UTF8.GetBytes( serialized ) ) )
                return serializer.ReadObject( memoryStream ) as RSItemCollection;
        }
    }

    [DataContract]
    public class RSItem
    {
        [DataMember]
        public Guid BaseTypeID { get; set; }

        [DataMember]
        public Guid EntityTypeID { get; set; }

        [DataMember]
        public bool IsChanged { get; set; }

        [DataMember]
        public DateTime LastUpdate { get; set; }

        [DataMember]
        public long ID { get; set; }

        [DataMember]
        public List<RSColumn> Columns { get; set; }

        [DataMember]
        public List<RSReference> References { get; set; }

        [DataMember]
        public long SecurityID { get; set; }
        [DataMember]
        public bool Disabled { get; set; }

        /// <summary>
        /// Scalar fields are copied directly. Columns and References become new lists filled with
        /// per-entry clones.
        /// </summary>
        public RSItem Clone()
        {
            RSItem item = new RSItem
                {
                    BaseTypeID = this.BaseTypeID,
                    EntityTypeID = this.EntityTypeID,
                    ID = this.ID,
                    IsChanged = this.IsChanged,
                    LastUpdate = this.LastUpdate,
                    SecurityID = this.SecurityID,
                    Disabled = this.Disabled
                };
            item.Columns = new List<RSColumn>();
            item.References = new List<RSReference>();

            // If Columns or References is null, the foreach throws NullReferenceException before
            // the clone is returned.
            foreach (var itemColumn in this.Columns)
            {
                // Cloning each column means that replacing a column object or changing its ID on
                // the clone leaves the source item untouched.
                item.Columns.Add(itemColumn.Clone());
            }

            foreach (var itemReference in this.References)
            {
                item.References.Add(itemReference.Clone());
            }

            return item;
        }
    }

    [DataContract]
    public class RSColumn
    {
        [DataMember]
        public object DataValue { get; set; }

        [DataMember]
        public long ID { get; set; }

        public RSColumn Clone()
        {
            // DataValue is assigned by reference. A mutable reference-type value is therefore
            // shared with the source column.
            return new RSColumn
                {
                    DataValue = this.DataValue,
                    ID = this.ID
                };
        }
    }

    [DataContract]
    public class RSReference
    {
        [DataMember]
        public string Caption { get; set; }

        [DataMember]
        public Guid ReferenceDataType { get; set; }

        [DataMember]
        public List<Int64> ReferenceRSItemID { get; set; }

        [DataMember]
        public long ID { get; set; }

        public RSReference Clone()
        {
            // ReferenceRSItemID is assigned, not copied. Adding an ID to the clone's list also
            // changes the source reference's list.
            return new RSReference
                {
                    ReferenceDataType = this.ReferenceDataType,
                    ReferenceRSItemID = this.ReferenceRSItemID,
                    ID = this.ID,
                    Caption = this.Caption
                };
        }
    }

    /// <summary>
    /// Has the same shape as RSItem and adds RSItemTypeID, Image and Color. Color here is a string,
    /// unlike the Color type registered for serialization.
    /// </summary>
    public class RSMetaItem
    {
        [DataMember]
        public long RSItemTypeID { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string Color { get; set; }

        [DataMember]
        public Guid BaseTypeID { get; set; }

        [DataMember]
        public Guid EntityTypeID { get; set; }

        [DataMember]
        public bool IsChanged { get; set; }

        [DataMember]
        public DateTime LastUpdate { get; set; }

        [DataMember]
        public long ID { get; set; }

        [DataMember]
        public List<RSMetaColumn> Columns { get; set; }

        [DataMember]
        public List<RSMetaReference> References { get; set; }

        [DataMember]
        public long SecurityID { get; set; }
        [DataMember]
        public bool Disabled { get; set; }

        /// <summary>
        /// Clone works as it does in RSItem. It also copies the three extra scalar fields, and it
        /// clones through RSMetaColumn and RSMetaReference.
        /// </summary>
        public RSMetaItem Clone()
        {
            RSMetaItem item = new RSMetaItem
                {
                    Color = this.Color,
                    Image = this.Image,
                    RSItemTypeID = this.RSItemTypeID,
                    BaseTypeID = this.BaseTypeID,
                    EntityTypeID = this.EntityTypeID,
                    ID = this.ID,
                    IsChanged = this.IsChanged,
                    LastUpdate = this.LastUpdate,
                    SecurityID = this.SecurityID,
                     Disabled = this.Disabled
                };
            // Columns is cloned before References, so a null Columns throws before References is
            // read.
            item.Columns = new List<RSMetaColumn>();
            foreach (var itemColumn in this.Columns)
            {
                item.Columns.Add(itemColumn.Clone());
            }
            // A null References throws here, after the column clones are already built.
            item.References = new List<RSMetaReference>();
            foreach (var itemReference in this.References)
            {
                item.References.Add(itemReference.Clone());
            }

            return item;
        }
    }
}
