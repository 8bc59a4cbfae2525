using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using Library.DataRepositoryShared.Xml;
using Newtonsoft.Json.Linq;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// Test classes in the same xUnit collection run one after another, not in parallel, so these
    /// tests never touch the shared program at the same time.
    /// </summary>
    [Collection("Program")]
    public class DataManagerTests
    {
        /// <summary>
        /// Entity type id of the login records, used with GetItems and CreateNew.
        /// </summary>
        private static readonly Guid LoginStatistics = new Guid("b40e4d6d-038a-4f42-a5af-3b3b917d4885");
        private readonly ProgramFixture _program;

        public DataManagerTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;
        /// <summary>
        /// Resolves the DataManager on every access and returns its definitions, keyed by entity
        /// type id.
        /// </summary>
        private Dictionary<Guid, RSMetaEntity> Definitions => _program.Container.Resolve<DataManager>().EntityDefinitions;

        private Guid Field(Guid type, string caption)
        {
            // Single throws if no column of the type, or more than one, has this caption, so a
            // renamed field fails here rather than writing to a wrong column.
            return Definitions[type].Columns.Values.Single(c => c.Caption == caption).ID;
        }

        private RSEntity Language(Guid id, string code)
        {
            // A bare language record with only its Code field set; FieldData is keyed by field
            // definition id.
            var entity = new RSEntity { Id = id, EntityTypeId = RSEntityTypes.RSLanguage, BaseTypeId = RSEntityTypes.RSDataProxyItem, CreateDate = DateTime.Now };
            entity.FieldData[Field(RSEntityTypes.RSLanguage, "Code")] = new RSField { FieldDefinitionId = Field(RSEntityTypes.RSLanguage, "Code"), DataValue = code };
            return entity;
        }

        private static ChangeBase Change(RSEntity entity)
        {
            // A change that carries a whole entity: a creation, or a removal when the entity is
            // Disabled. Each change gets its own Id, which the hub uses to acknowledge it.
            return new ChangeBase { Id = Guid.NewGuid(), ChangeDate = DateTime.Now, EntityInstanceID = entity.Id, EntityTypeID = entity.EntityTypeId, NewEntity = entity };
        }

        private ChangeBase Update(Guid id, Guid type, string caption, object value)
        {
            // A single-field change: it carries only FieldID and NewValue, with no entity, so it
            // cannot create a record.
            return new ChangeBase { Id = Guid.NewGuid(), ChangeDate = DateTime.Now, EntityInstanceID = id, EntityTypeID = type, FieldID = Field(type, caption), NewValue = value };
        }

        [Fact]
        public void TheStartSavesALoginRecordAndKeepsTheNewestFifty()
        {
            using (var first = new ProgramFixture())
            {
                var user = first.Environment.CurrentUser;
                // The fixture's own start has already saved exactly one login record for the
                // current user.
                Assert.Single(first.Model.GetItems(LoginStatistics), l => ((dynamic)l).User == user);
                for (int i = 0; i < 55; i++)
                {
                    dynamic login = first.Model.CreateNew(LoginStatistics);
                    login.User = user;
                    // Dates run from 2020-01-01 for i = 0 to 2020-02-24 for i = 54.
                    login.LoginStarted = new DateTime(2020, 1, 1).AddDays(i);
                    first.Model.Save((IRSProxyItem)login);
                }

                List<dynamic> logins;
                // A second program started on the same settings file, so its start works on the
                // records saved above.
                using (var second = new RunningProgram(first.SettingsFile))
                    logins = second.Model.GetItems(LoginStatistics).Cast<dynamic>().ToList();

                // Before the restart there are 56 records: the first start's record plus 55 dated
                // ones. The test expects 51 after it, and none of the five oldest dates (1 to 5
                // January) may remain.
                Assert.Equal(51, logins.Count);
                Assert.DoesNotContain(logins, l => l.LoginStarted < new DateTime(2020, 1, 6));
            }
        }

        [Fact]
        public void ChangesOfAnotherClientArriveAndMerge()
        {
            var other = _program.OtherClient();
            Guid added = Guid.NewGuid(), early = Guid.NewGuid();

            var creation = Change(Language(added, "nl-NL"));
            other.AddNewChangeDataItem(creation);
            // SpinUntil returns false once 5000 ms pass without the condition, which fails the
            // assert instead of hanging.
            Assert.True(SpinWait.SpinUntil(() => Model.GetItem(added) != null, 5000));
            Assert.Equal("nl-NL", ((dynamic)Model.GetItem(added)).Code);
            // The hub must also record this client's acknowledgement of the creation, looked up by
            // the change's Id.
            Assert.True(SpinWait.SpinUntil(() => _program.Stubs.Hub.IsAcknowledged(creation.Id), 5000));

            other.AddNewChangeDataItem(Update(added, RSEntityTypes.RSLanguage, "Code", "nl-BE"));
            Assert.True(SpinWait.SpinUntil(() => ((dynamic)Model.GetItem(added)).Code == "nl-BE", 5000));

            // An update for a record that does not exist yet. After the wait, the test expects it
            // parked in ChangesOnHold under the record id rather than dropped.
            other.AddNewChangeDataItem(Update(early, RSEntityTypes.RSLanguage, "Code", "pt-PT"));
            Thread.Sleep(1500);
            Assert.True(_program.Container.Resolve<DataManager>().ChangesOnHold.ContainsKey(early));
            other.AddNewChangeDataItem(Change(Language(early, "pt-BR")));
            // The later creation carries pt-BR. The expected pt-PT shows the held update is
            // applied after the record arrives, not discarded.
            Assert.True(SpinWait.SpinUntil(() => Model.GetItem(early) != null && ((dynamic)Model.GetItem(early)).Code == "pt-PT", 5000));

            var removed = Language(added, "nl-BE");
            removed.Disabled = true;
            // A full-entity change with Disabled set should remove the record from the local
            // model.
            other.AddNewChangeDataItem(Change(removed));
            Assert.True(SpinWait.SpinUntil(() => Model.GetItem(added) == null, 5000));
        }

        [Fact]
        public void AReferenceToARecordNotYetLoadedIsCompletedWhenItArrives()
        {
            var other = _program.OtherClient();
            Guid user = Guid.NewGuid(), language = Guid.NewGuid(), group = Guid.NewGuid();
            Guid groupType = Definitions.Values.Single(t => t.Caption == "UserGroup").ID;
            var groupEntity = new RSEntity { Id = group, EntityTypeId = groupType, BaseTypeId = RSEntityTypes.RSDataProxyItem, CreateDate = DateTime.Now };
            // The group refers to a user that this client has not received yet.
            groupEntity.FieldData[Field(groupType, "Users")] = new RSField { FieldDefinitionId = Field(groupType, "Users"), DataValue = new List<Guid> { user }, IsReference = true };
            other.AddNewChangeDataItem(Change(groupEntity));
            Assert.True(SpinWait.SpinUntil(() => Model.GetItem(group) != null, 5000));

            var entity = new RSEntity { Id = user, EntityTypeId = RSEntityTypes.RSUser, BaseTypeId = RSEntityTypes.RSDataProxyItem, CreateDate = DateTime.Now };
            entity.FieldData[Field(RSEntityTypes.RSUser, "Language")] = new RSField { FieldDefinitionId = Field(RSEntityTypes.RSUser, "Language"), DataValue = new List<Guid> { language }, IsReference = true };

            other.AddNewChangeDataItem(Change(entity));
            Assert.True(SpinWait.SpinUntil(() => Model.GetItem(user) != null, 5000));
            // A reference to a record that has not arrived yet reads as null rather than failing.
            Assert.Null(((dynamic)Model.GetItem(user)).Language);

            other.AddNewChangeDataItem(Change(Language(language, "it-IT")));
            Assert.True(SpinWait.SpinUntil(() => ((dynamic)Model.GetItem(user)).Language != null, 5000));
            // Once the language arrives, the user's reference must resolve to the very proxy
            // object in the model, not to a copy. The language's Users, the group's Users and the
            // user's Groups must be filled in on both sides.
            Assert.Same(Model.GetItem(language), ((dynamic)Model.GetItem(user)).Language);
            Assert.Contains(Model.GetItem(user), (IEnumerable<IRSProxyItem>)((dynamic)Model.GetItem(language)).Users);
            Assert.Contains(Model.GetItem(user), (IEnumerable<IRSProxyItem>)((dynamic)Model.GetItem(group)).Users);
            Assert.Contains(Model.GetItem(group), (IEnumerable<IRSProxyItem>)((dynamic)Model.GetItem(user)).Groups);
        }

        [Fact]
        public void CreatedSavedAndDeletedItemsReachTheHubAndAnotherClient()
        {
            var received = new List<ChangeBase>();
            // The other client collects every change it receives into the list, under a lock on
            // that list.
            _program.OtherClient(received);
            Thread.Sleep(500);

            dynamic language = Model.CreateNew(RSEntityTypes.RSLanguage);
            language.Code = "da-DK";
            Model.Save((IRSProxyItem)language);
            Guid id = ((IRSProxyItem)language).ID;
            Assert.True(SpinWait.SpinUntil(() => _program.Stubs.Hub.Record(id) != null, 5000));

            language.Code = "da-DA";
            Model.Save((IRSProxyItem)language);
            // The hub keeps each record as JSON, whose FieldData is keyed by the field id as a
            // string.
            Assert.True(SpinWait.SpinUntil(() => (string)_program.Stubs.Hub.Record(id)["FieldData"][Field(RSEntityTypes.RSLanguage, "Code").ToString()]["DataValue"] == "da-DA", 5000));

            // While DisableSave is set, the save must not reach the hub. The flag is cleared
            // before the assert, so a failing assert cannot leave saving off for the other tests
            // that share the environment.
            Framework.UI.Model.Environment.Current.DisableSave = true;
            language.Code = "not saved";
            Model.Save((IRSProxyItem)language);
            Thread.Sleep(500);
            Framework.UI.Model.Environment.Current.DisableSave = false;
            Assert.Equal("da-DA", (string)_program.Stubs.Hub.Record(id)["FieldData"][Field(RSEntityTypes.RSLanguage, "Code").ToString()]["DataValue"]);

            ((IRSProxyItem)language).Disabled = true;
            Model.Save((IRSProxyItem)language);
            // Disabling and saving removes the record locally at once, with no wait; only the hub
            // side is polled.
            Assert.Null(Model.GetItem(id));
            Assert.True(SpinWait.SpinUntil(() => _program.Stubs.Hub.Record(id) == null, 5000));
            // Three changes for the record must reach the other client, one for each save made
            // while saving was on.
            Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Count(c => c.EntityInstanceID == id) == 3; }, 5000));
        }

        [Fact]
        public void RecordsAreImportedAndCopiedFromXml()
        {
            // Converts the current user's proxy into an RSEntity and wraps its XML in an
            // RSEntities root.
            var user = new DataConverter(Definitions, new Library.DataProxy.Helpers.SerializeHelper()).UnBoxRSItem(_program.Environment.CurrentUser);
            string xml = "<RSEntities>" + new XmlSerializer().ToXml(new List<IXmlSerializable> { user }, 2) + "</RSEntities>";
            dynamic current = _program.Environment.CurrentUser;
            current.Email = "changed@example.com";

            // Import matches the existing record by id and overwrites the local edit with the
            // value from the XML.
            Assert.True(Model.ImportEntitiesFromXML(xml, new IRSProxyItem[0]));
            Assert.Equal("admin@example.com", (string)current.Email);

            int users = Model.GetItems(RSEntityTypes.RSUser).Count;
            // Insert instead adds a copy with a new id and " - copy" appended to its caption, so
            // the user count grows by one.
            Assert.True(Model.InsertEntitiesFromXML(xml, RSEntityTypes.RSUser));
            var copy = Model.GetItems(RSEntityTypes.RSUser).Single(u => u.Caption == "Administrator - copy");
            Assert.NotEqual(user.Id, copy.ID);
            Assert.Equal(users + 1, Model.GetItems(RSEntityTypes.RSUser).Count);
        }

        [Fact]
        public void TheLocalModelIsExportedToAZip()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            _program.Container.Resolve<DataManager>().ExportModelToFile(file, null);

            using (var zip = ZipFile.OpenRead(file))
            {
                var names = zip.Entries.Select(e => e.Name).ToList();
                // The zip is expected to hold meta, users and definitions entries, plus one entry
                // per entity type, named by its type id.
                Assert.Contains("meta", names);
                Assert.Contains("users", names);
                Assert.Contains("definitions", names);
                Assert.Contains(RSEntityTypes.RSLanguage.ToString(), names);
                using (var reader = new StreamReader(zip.GetEntry("users").Open()))
                    Assert.Contains(new XmlSerializer().DataFromXml(reader.ReadToEnd()), e => e.Id == _program.Environment.CurrentUserID);
            }
        }

        [Fact]
        public void ShutDownStopsMergingAndTheEventThreadsAndDisconnects()
        {
            using (var program = new ProgramFixture())
            {
                int ticks = 0;
                // Counts SecondEvent ticks, which only arrive while the event threads run.
                program.Container.Resolve<IEventDispatcher>().RegisterBinding(typeof(SecondEvent), e => Interlocked.Increment(ref ticks));
                program.Container.Resolve<DataManager>().ShutDown();
                // The wait lets any tick already in progress finish before the count is taken as
                // the stopped value.
                Thread.Sleep(1200);
                int stopped = ticks;

                Guid id = Guid.NewGuid();
                // A change sent after shutdown must neither be merged into the model nor
                // disappear. The hub must still have changes waiting for this client's data store
                // id.
                program.OtherClient().AddNewChangeDataItem(Change(Language(id, "et-EE")));
                Thread.Sleep(2000);

                Assert.True(program.Environment.ShuttingDown);
                Assert.Equal(stopped, ticks);
                Assert.Null(program.Model.GetItem(id));
                Assert.NotEmpty(program.Stubs.Hub.Poll(program.Container.Resolve<IDataStore>().ID)["Changes"]);
            }
        }
    }
}
