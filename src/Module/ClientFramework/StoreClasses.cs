/*
 * Defines serializable metadata for the properties of stored items: plain columns and references
 * to other items. Both share a caption, a data type, a security ID and a list of validation rules.
 * The validation rules form a small hierarchy: each rule has an error message and the type it
 * applies to, and subclasses add length bounds, typed ranges or a pattern. Each property kind
 * offers Clone, which copies its scalar settings but gives the copy an empty validation list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Module.ClientFramework
{
	[DataContractAttribute]
	public class RSMetaProperty 
	{
		[DataMember]
		public long ID { get; set; }

		[DataMember]
		public string Caption { get; set; }

		[DataMember]
		public Guid DataType { get; set; }

		[DataMember]
		public List<RSValidation> ValidationSettings { get; set; }

		[DataMember]
		public long SecurityID { get; set; }

		[DataMember]
		public bool Disabled { get; set; }

		/// <summary>
		/// Hide has no DataMember, so data contract serialization skips it. Neither Clone copies
		/// it, so every clone starts with Hide false.
		/// </summary>
		public bool Hide { get; set; }
	}

	public class RSMetaColumn : RSMetaProperty
	{
		[DataMember]
		public bool IsCaption { get; set; }

		[DataMember]
		public long ColumnType { get; set; }

		[DataMember]
		public bool Unique { get; set; }

		[DataMember]
		public bool Required { get; set; }

		[DataMember]
		public object DefaultValue { get; set; }

		[DataMember]
		public string Format { get; set; }

		[DataMember]
		public bool IsCalculated { get; set; }

		[DataMember]
		public string CalculationQuery { get; set; }

		[DataMember]
		public bool IsBaseColumn { get; set; }
		/// <summary>
		/// Copies each scalar setting. DefaultValue is assigned by reference, so a reference-type
		/// default is shared with the original. Validation rules are not carried over, because the
		/// clone gets a new empty list.
		/// </summary>
		public RSMetaColumn Clone()
		{
			return new RSMetaColumn
			{
				IsBaseColumn = IsBaseColumn,
				CalculationQuery = CalculationQuery,
				Caption = Caption,
				ColumnType = ColumnType,
				DataType = DataType,
				DefaultValue = DefaultValue,
				Disabled = Disabled,
				Format = Format,
				ID = ID,
				IsCalculated = IsCalculated,
				IsCaption = IsCaption,
				Required = Required,
				SecurityID = SecurityID,
				Unique = Unique,
				ValidationSettings = new List<RSValidation>(),
			};
		}
	}

	public class RSMetaReference : RSMetaProperty
	{
		[DataMember]
		public bool BaseColumn { get; set; }

		[DataMember]
		public long ReferenceType { get; set; }

		[DataMember]
		public bool Unique { get; set; }

		[DataMember]
		public bool Required { get; set; }

		[DataMember]
		public string QueryString { get; set; }

		[DataMember]
		public bool IsReadonly { get; set; }

		[DataMember]
		public bool IsBaseReference { get; set; }

		[DataMember]
		public Guid ReferenceDataType { get; set; }

		[DataMember]
		public List<long> ReferenceRSItemID { get; set; }

		/// <summary>
		/// Like the column clone, this copies the scalar settings and starts ValidationSettings
		/// empty, but it duplicates the referenced ids.
		/// </summary>
		public RSMetaReference Clone()
		{
			var reference = new RSMetaReference
			{
				BaseColumn = BaseColumn,
				Unique = Unique,
				Required = Required,
				QueryString = QueryString,
				IsReadonly = IsReadonly,
				IsBaseReference = IsBaseReference,
				ReferenceDataType = ReferenceDataType,
				ReferenceType = ReferenceType,
				Caption = Caption,
				DataType = DataType,
				Disabled = Disabled,
				ID = ID,
				SecurityID = SecurityID,
				ValidationSettings = new List<RSValidation>(),
			};


			// Adding the ids one by one gives the clone its own list, so later changes on either
			// side stay separate. A null ReferenceRSItemID makes the loop throw.
			reference.ReferenceRSItemID = new List<long>();
			foreach (long id in ReferenceRSItemID)
			{
				reference.ReferenceRSItemID.Add(id);
			}

			return reference;
		}
	}

	[DataContractAttribute]
	public class RSValidation
	{
		[DataMember]
		public Type PropertyType { get; set; }

		[DataMember]
		public string ErrorMessage { get; set; }
	}

	/// <summary>
	/// Should be set error message parameter in base class
	/// </summary>
	public class RSRequiredValidation : RSValidation
	{
	}

	/// <summary>
	/// Should be set error message parameter in base class
	/// </summary>
	public class RSStringLengthValidation : RSValidation
	{
		[DataMember]
		public int MinLength { get; set; }

		[DataMember]
		public int MaxLength { get; set; }
	}

	/// <summary>
	/// Should be set error message parameter in base class
	/// </summary>
	public class RSRangeValidation<T> : RSValidation
	{
		/// <summary>
		/// MinValue and MaxValue take the type given for T, so RSRangeValidation&lt;int&gt; holds
		/// bounds such as 1 and 10.
		/// </summary>
		[DataMember]
		public T MinValue { get; set; }

		[DataMember]
		public T MaxValue { get; set; }
	}

	/// <summary>
	/// Should be set error message parameter in base class
	/// </summary>
	public class RSRegularExpressionValidation : RSValidation
	{
		[DataMember]
		public string Pattern { get; set; }
	}
}
