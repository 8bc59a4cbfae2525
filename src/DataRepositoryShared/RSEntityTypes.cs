/*
 * Holds fixed Guid identifiers as static readonly fields in three groups. Data type ids are what
 * an RSMetaField's DataType holds for a plain field. Entity type ids match an RSEntity's
 * EntityTypeId, a ChangeBase's EntityTypeID or an RSMetaEntity's ID. Field ids are keys of
 * RSEntity.FieldData and RSMetaEntity.Columns and are what ChangeBase.FieldID carries. Each value
 * is parsed once, when the class is first used, and code compares it with == against ids read from
 * the hub, so changing a string makes every use of that name point to a different record or
 * definition.
 */
using System;

namespace DataRepositoryShared
{
    /// <summary>
    /// The ids of the entity types, data types and fields that the program names.
    /// </summary>
    public static class RSEntityTypes
    {
        // Roots of the type tree: the kinds of proxy item.
        public static readonly Guid RSDataProxyItem = new Guid("11e7a4b1-d9b4-4e90-a23d-6c3982a72eab");
        /// <summary>
        /// Guid has no compile-time constant form, so these are static readonly fields: they cannot
        /// serve as switch case labels or attribute arguments and must be compared with == or
        /// Equals.
        /// </summary>
        public static readonly Guid RSViewModelProxyItem = new Guid("5bcc06a7-fefb-46e4-a920-5651d1e8a712");
        /// <summary>
        /// Every new Guid(string) here runs in the static initializer, so a malformed string would
        /// surface as a TypeInitializationException on first use of any member of the class, not
        /// only of the broken one.
        /// </summary>
        public static readonly Guid RSEventProxyItem = new Guid("4c701514-bbc3-4edd-a35d-dcedf8ffdb66");

        // Data types of plain fields.
        public static readonly Guid TypeString = new Guid("51557450-ea48-43e5-a429-c2d5c42338e2");
        /// <summary>
        /// Each data type id stands for one kind of plain value; a reference field's DataType holds
        /// an entity type id instead, as RSMetaField describes, so code tests against these to tell
        /// the two apart.
        /// </summary>
        public static readonly Guid TypeInteger = new Guid("b1d7a8f5-fb36-479a-a8b6-54d37102cc17");
        public static readonly Guid TypeLong = new Guid("9841c45b-f198-40db-9107-44a36544cf1d");
        public static readonly Guid TypeDouble = new Guid("2bc32ca1-390c-43e3-a3a0-0fe07a83ed8f");
        public static readonly Guid TypeBoolean = new Guid("ad65fc1f-086f-4495-899d-73514ba508b4");
        public static readonly Guid TypeDateTime = new Guid("38495155-d8ba-4b94-ac08-6f9b3611936f");
        public static readonly Guid TypeXAMLString = new Guid("09684052-0808-4037-a7f4-b8be4a5bea20");
        public static readonly Guid TypeHTMLString = new Guid("3d4d80a2-4169-4e4a-85aa-918281fa058a");

        // Entity types.
        public static readonly Guid RSInstallation = new Guid("d5b1cad4-42b9-4e4a-8bf4-57a57cb601b3");
        /// <summary>
        /// One entity type id identifies the type alike in records (RSEntity.EntityTypeId), in
        /// changes (ChangeBase.EntityTypeID) and in definitions (RSMetaEntity.ID), so the same
        /// value must be used in all three places.
        /// </summary>
        public static readonly Guid RSUser = new Guid("f2c5efc8-88a5-4f07-b56e-3b71421733b0");
        public static readonly Guid RSLanguage = new Guid("d783d061-c867-4619-951d-12723ef662b5");
        public static readonly Guid RSMenuItem = new Guid("177d327c-86b3-11e0-bdb8-d0004924019b");
        public static readonly Guid RSMethodDefinition = new Guid("76c7481f-2942-487d-b4e0-b7c90de423d7");
        public static readonly Guid RSMethodParameterDefinition = new Guid("51107ed8-66fd-41db-8af3-211bd0771286");
        public static readonly Guid RSPythonLibrary = new Guid("590b6c7e-0156-4780-bd8d-99f2dbcdf61a");
        public static readonly Guid RSPythonScript = new Guid("5608b47e-9a0b-46ad-999d-e2fdf6247e6b");
        public static readonly Guid RSSystemEvent = new Guid("896bebd7-e2ae-471b-9881-dbc2d3c2410c");
        public static readonly Guid RSSystemEventWorkflowBinding = new Guid("98dbce8e-fe97-43e1-a7c2-35324867f8dc");
        public static readonly Guid RSApplicationOpenedEvent = new Guid("ece7a899-b768-4e36-b0c4-53ce571a8da7");
        /// <summary>
        /// Only the Guid value is compared anywhere, so whether a name carries the RS prefix makes
        /// no difference to matching.
        /// </summary>
        public static readonly Guid EntitySaveOverride = new Guid("b0f31c04-acbd-47a4-9f82-af4c72ddd06f");
        public static readonly Guid ClientStatistics = new Guid("b4a41538-543f-4167-b77e-320693b0759b");
        public static readonly Guid RSDimensionModel = new Guid("3126cf37-937f-44e6-aab7-85b1320bc439");
        public static readonly Guid OperatorToolsHeaderField = new Guid("cfdbc6bf-df90-41ca-8df1-2b469f381b15");
        public static readonly Guid RSStreamOperation = new Guid("e3e7d0c4-bd75-4326-a209-faa615ed2983");
        public static readonly Guid RSReportView = new Guid("2197c2db-b5ca-4e66-9150-99922e379fa3");
        public static readonly Guid RSScreen = new Guid("10aed1c9-235f-4968-9a7e-4a141198f98d");
        public static readonly Guid RSScreenComponent = new Guid("3935f21e-f2c1-44db-bd55-9100ad287f0b");
        public static readonly Guid MenuSettingItem = new Guid("88ae8bfe-a48a-40cc-8cfc-b591f6104fa3");
        public static readonly Guid GeneratedSettingItem = new Guid("98b5ed05-7dc9-43c9-82a8-dbd23c99924e");
        public static readonly Guid SettingCategoryItem = new Guid("8a78018e-19c5-4cd4-b8ef-ad8c1a97a6c8");
        public static readonly Guid SettingMenu = new Guid("00e6a53e-df8d-4d6d-b2c4-a6408927a4dc");
        public static readonly Guid RSPart = new Guid("24ea10c2-14e2-4981-bb37-3f3c878d41d3");
        public static readonly Guid ProductFeature = new Guid("0a314c3e-e834-46ce-89ac-22fb48cc081a");
        public static readonly Guid ProductFeatureSetting = new Guid("009d846c-fb32-4347-9c32-2766e6650910");
        public static readonly Guid RSProducingUnit = new Guid("f9d53f94-ebca-4767-ba13-9d1f02dd72e1");
        public static readonly Guid RSScheduleTemplate = new Guid("1f889fc7-37e6-428d-9b23-70ca7415dfd0");
        public static readonly Guid RSOperatorToolsConfiguration = new Guid("355cfb6a-6ed6-46bc-a4a1-6af9aa1eecb2");
        public static readonly Guid RSNpsItem = new Guid("cd288cb8-2632-435e-934b-fc96e5f7a134");
        public static readonly Guid RSShiftInstance = new Guid("93dc0867-ac5b-47fd-8001-9d6c1996dcc7");
        public static readonly Guid PageDiagnostic = new Guid("ef79ed76-0385-448b-b9df-5d2a232d3f6a");
        public static readonly Guid RSIOInterface = new Guid("8d26b3c9-d689-4856-8085-2b9b60e218c1");
        public static readonly Guid CO2e = new Guid("c549a286-7ec1-47b1-88bc-a08d518cb89e");
        public static readonly Guid ElectricityPrice = new Guid("8b880bc1-351b-4f12-9044-f77851675b40");
        public static readonly Guid PowerSource = new Guid("f8b4f022-4bf3-41da-8b71-b261c0389b16");
        public static readonly Guid RSArticleUsage = new Guid("cc490902-02e0-4b1b-ba0b-a814034bd30d");
        public static readonly Guid RSProducingUnitScrap = new Guid("274c43be-d276-4fb3-992b-88d151c051d4");

        // Fields.
        public static readonly Guid RSMethodDefinition_Caption = new Guid("21141c54-081a-4a99-9311-68953815d893");
        /// <summary>
        /// A field id is matched against RSField.FieldDefinitionId, RSMetaField.ID and
        /// ChangeBase.FieldID, so the same value finds a field's definition, its value in a record
        /// and a change that sets it.
        /// </summary>
        public static readonly Guid RSMethodDefinition_EntityDefinition = new Guid("20824a87-41d0-4b2f-a395-a3a79ae1afd3");
        public static readonly Guid RSMethodDefinition_GenerateCommand = new Guid("9193f53d-ad5e-49dc-949b-678bf27b8753");
        public static readonly Guid RSMethodDefinition_MethodBody = new Guid("2dbcd094-590c-4a13-a298-ceeebb3e7ef8");
        public static readonly Guid RSMethodDefinition_ReturnDataType = new Guid("0c6bc266-048a-4418-885d-04f96639915c");
        /// <summary>
        /// Code refers to this member by this exact spelling, RSMethodParameterDefinitionn_Caption;
        /// renaming it means changing every use, while matching against data still depends only on
        /// the Guid value.
        /// </summary>
        public static readonly Guid RSMethodParameterDefinitionn_Caption = new Guid("82bc0284-3b16-4211-a724-23022225ac7a");
        public static readonly Guid RSMethodParameterDefinition_DataType = new Guid("3a761f6c-8e38-446c-b290-6b20f9dfce68");
        public static readonly Guid RSMethodParameterDefinition_MethodDefinition = new Guid("0211b256-c538-4b54-bf5e-5f50dd560865");
        public static readonly Guid RSMethodParameterDefinition_Position = new Guid("a45a6b28-5a61-4ed2-8f7a-a3e375feff11");
        /// <summary>
        /// These two field ids have no entity type declared in this class; they are still used only
        /// as keys, compared by value against field ids in records and definitions.
        /// </summary>
        public static readonly Guid RSCategorizedStop_IntervalStart = new Guid("2b428e3f-3973-47cd-afc5-a82356aed111");
        public static readonly Guid RSCategorizedStop_IntervalEnd = new Guid("02ae851f-e7b0-4a1a-8f51-4c8eaccb4a9b");
    }
}
