/*
 * Tests the data model of the shared program. Covered are building proxies from raw records, type
 * lookups with and without inheritance, references seen from both ends, change recording and
 * applying, XML round trips, language string lookup, cloning of plain items, and refusal of
 * unknown types and IDs. Most tests create and save items through the model, so those items stay
 * in the model for later tests in the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using Library.DataProxy.Helpers;
using Library.DataRepositoryShared.Xml;
using Unity;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.OfficeTools.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    [Collection("Program")]
    public class ModelTests
    {
        private static readonly Guid English = new Guid("77103a82-13ac-44b6-bdd7-3f2877d779a2");
        private static readonly Guid TrackLicense = new Guid("d3c2e7c8-676e-4478-9263-49b14c1f0e41");
        private readonly ProgramFixture _program;

        public ModelTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;

        [Fact]
        public void AnItemBuiltFromARecordIsFoundByIdAndByType()
        {
            // A raw user record whose only filled field is the caption column, found among the
            // type's column definitions through IsCaption.
            var entity = new RSEntity { Id = Guid.NewGuid(), EntityTypeId = RSEntityTypes.RSUser, BaseTypeId = RSEntityTypes.RSDataProxyItem };
            entity.FieldData[_program.Container.Resolve<DataManager>().EntityDefinitions[RSEntityTypes.RSUser].Columns.Values.First(c => c.IsCaption).ID] =
                new RSField { DataValue = "Operator" };
            // Proxy creation and initialisation are two calls in this order; only after the second
            // does the model return this same instance by ID and by type.
            var proxy = _program.Container.Resolve<DataManager>().CreateProxyInstances(new[] { entity }).Single();
            _program.Container.Resolve<DataManager>().InitializePreInitProxyInstances(new[] { proxy }, new[] { entity });

            Assert.Same(proxy, Model.GetItem(entity.Id));
            Assert.Contains(proxy, Model.GetItems(RSEntityTypes.RSUser));
            Assert.Equal("Operator", Model.GetItem(entity.Id).Caption);
            // A record of an unknown type yields null rather than an exception.
            Assert.Null(_program.Container.Resolve<IRSItemDataProxy>().CreateInstance(new RSEntity { EntityTypeId = Guid.NewGuid() }));
        }

        [Fact]
        public void GetItemsFollowsTheTypeTreeOnlyWhenInheriting()
        {
            dynamic license = Model.CreateNew(TrackLicense);
            license.Name = "Track";
            Model.Save((IRSProxyItem)license);
            // The license type's base type is read from the model's empty type templates.
            Guid licenseBase = Model.EmptyTypes[TrackLicense].BaseTypeID;

            // With inheritance on, items of derived types are included; with it off, only items
            // whose type is exactly the one asked for are returned.
            Assert.Contains((IRSProxyItem)license, Model.GetItems(licenseBase, true));
            Assert.DoesNotContain((IRSProxyItem)license, Model.GetItems(licenseBase, false));
            Assert.Contains((IRSProxyItem)license, Model.GetItems(TrackLicense, false));
        }

        [Fact]
        public void ReferencesAreFollowedFromBothEnds()
        {
            dynamic user = _program.Environment.CurrentUser;
            dynamic language = Model.GetItem(English);

            // The current user's single Language reference and the language's Users list show the
            // same link from both ends.
            Assert.Same(language, user.Language);
            Assert.Contains((IRSProxyItem)user, (IEnumerable<IRSProxyItem>)language.Users);

            dynamic group = _program.New("UserGroup");
            group.Name = "Shift leaders";
            // Adding the user to the group's Users and saving the group is enough for the group to
            // appear in user.Groups.
            group.Users.Add((IRSProxyItem)user);
            Model.Save((IRSProxyItem)group);
            Assert.Contains((IRSProxyItem)group, (IEnumerable<IRSProxyItem>)user.Groups);
        }

        [Fact]
        public void ASetIsRecordedAsAChangeAndAChangeIsAppliedToAnItem()
        {
            dynamic language = Model.CreateNew(RSEntityTypes.RSLanguage);
            language.Code = "sv-SE";
            Model.Save((IRSProxyItem)language);
            // Drains the changes from creating and saving, so the next call returns only the Code
            // change.
            Model.GetAllChanges();

            language.Code = "de";
            var change = Model.GetAllChanges().Single();
            Assert.Equal(((IRSProxyItem)language).ID, change.EntityInstanceID);
            Assert.Equal("de", change.NewValue);
            Assert.True(change.OldValueSet);
            Assert.Equal("sv-SE", change.OldValue);

            // The change's NewValue is edited before applying, which shows UpdateWithChanges uses
            // the value in the change, and applying it records no new pending change.
            change.NewValue = "fi-FI";
            ((IRSProxyItem)language).UpdateWithChanges(change);
            Assert.Equal("fi-FI", language.Code);
            Assert.Empty(Model.GetAllChanges());
        }

        [Fact]
        public void RecordsAndDefinitionsRoundTripThroughXml()
        {
            var definitions = _program.Container.Resolve<DataManager>().EntityDefinitions;
            var converter = new DataConverter(definitions, new SerializeHelper());
            var user = converter.UnBoxRSItem(_program.Environment.CurrentUser);
            var serializer = new XmlSerializer();

            // The serialised record is wrapped in an RSEntities root element so DataFromXml can
            // read it back.
            var read = serializer.DataFromXml("<RSEntities>" + serializer.ToXml(new List<IXmlSerializable> { user }, 2) + "</RSEntities>").Single();
            Assert.Equal(user.Id, read.Id);
            Assert.Equal(user.FieldData.Count, read.FieldData.Count);
            // Reference fields hold List<Guid>, which compare by reference, so both sides are
            // compared as comma-joined ID strings.
            Assert.All(user.FieldData.Values, f => Assert.Equal(f.DataValue is List<Guid> ids ? string.Join(",", ids) : f.DataValue,
                read.FieldData[f.FieldDefinitionId].DataValue is List<Guid> readIds ? string.Join(",", readIds) : read.FieldData[f.FieldDefinitionId].DataValue));

            var definition = new RSMetaEntity();
            definition.FromXml(XElement.Parse(serializer.ToXml(new List<IXmlSerializable> { definitions[RSEntityTypes.RSUser] }, 2)));
            Assert.Equal(definitions[RSEntityTypes.RSUser].Columns.Keys.OrderBy(k => k), definition.Columns.Keys.OrderBy(k => k));
            // The user type has exactly one single-valued reference column, and its caption is
            // Language.
            Assert.Equal("Language", definition.Columns.Values.Single(c => c.IsReference && !c.ManyReference).Caption);
        }

        [Fact]
        public void LanguageStringsComeFromTheShippedTableTheModelOrTheKey()
        {
            var localization = _program.Container.Resolve<ILocalizationService>();
            dynamic text = _program.New("LanguageString");
            text.Key = "greeting";
            text.Value = "Hello";
            text.Language = Model.GetItem(English);
            Model.Save((IRSProxyItem)text);
            // Initialize runs after the string is saved and before the lookups.
            _program.Environment.Initialize();

            Assert.Equal("Loading datapackage", _program.Environment.GetLanguageString("SYSTEM_POSTINIT_LOAD", false));
            // The model's English string for the key wins over the inline fallback text, and the
            // lower-case saved key still matches the upper-case key in the request.
            Assert.Equal("Hello", localization.GetLanguageString("GREETING:en-EN|Hi"));
            // With no model string for the key, the inline text for en-EN is chosen over the sv-SE
            // one.
            Assert.Equal("Hi", localization.GetLanguageString("FAREWELL:sv-SE|Hej|en-EN|Hi"));
            // With the flag set and no string anywhere, the key itself comes back upper-cased.
            Assert.Equal("NOT_THERE", localization.GetLanguageString("not_there", true));
        }

        [Fact]
        public void AClonedItemKeepsItsColumnsAndReferencesInListsOfItsOwn()
        {
            var item = new RSItem
            {
                ID = 7,
                Columns = new List<RSColumn> { new RSColumn { ID = 1, DataValue = "Press 1" } },
                References = new List<RSReference> { new RSReference { ID = 2, Caption = "ProducingUnit", ReferenceDataType = RSEntityTypes.RSProducingUnit, ReferenceRSItemID = new List<long> { 3 } } }
            };

            // The clone gets its own Columns list and new reference objects that carry the same
            // values.
            var clone = item.Clone();

            Assert.Equal(7, clone.ID);
            Assert.NotSame(item.Columns, clone.Columns);
            Assert.Equal("Press 1", clone.Columns.Single().DataValue);
            var reference = clone.References.Single();
            Assert.NotSame(item.References.Single(), reference);
            Assert.Equal(("ProducingUnit", RSEntityTypes.RSProducingUnit, 3L), (reference.Caption, reference.ReferenceDataType, reference.ReferenceRSItemID.Single()));
        }

        [Fact]
        public void UnknownTypesAndIdsAreRefused()
        {
            // An unknown type throws KeyNotFoundException, while lookups of unknown or non-Guid
            // IDs return null or false, and a change for an unknown instance is not merged.
            Assert.Throws<KeyNotFoundException>(() => Model.CreateNew(Guid.NewGuid()));
            Assert.Null(Model.GetItem(Guid.NewGuid()));
            Assert.Null(Model.GetItem("not an id"));
            Assert.False(Model.ContainsItem("not an id"));
            Assert.False(Model.MergeChange(new ChangeBase { EntityInstanceID = Guid.NewGuid() }));
        }
    }
}
