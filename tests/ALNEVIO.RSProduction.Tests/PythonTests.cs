/*
 * Tests that Python code stored in the model runs against items, both as a method defined on an
 * entity type and as a create script that calls functions from a saved Python library.
 */
using System.Collections.Generic;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    [Collection("Program")]
    public class PythonTests
    {
        private readonly ProgramFixture _program;

        public PythonTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;

        [Fact]
        public void AnEntityMethodRunsItsPythonBodyWithTheItemAsSelf()
        {
            // The recipient is never saved, because calling the entity method only needs the item
            // in memory.
            dynamic recipient = _program.New("Recipient");
            recipient.Addresses = "a@example.com; b@example.com";

            // The method body splits the Addresses text on "; " and returns the parts as objects.
            IEnumerable<object> addresses = recipient.GetEmailAddresses();

            Assert.Equal(new object[] { "a@example.com", "b@example.com" }, addresses);
        }

        [Fact]
        public void ACreateScriptRunsOnTheSavedItemWithTheLibraryCode()
        {
            dynamic library = Model.CreateNew(RSEntityTypes.RSPythonLibrary);
            library.Name = "Text";
            library.Script = new RSHTMLString { Value = "def shout(text):\n    return text.upper()" };
            // The library is saved twice; the result below shows the second body, which adds "!",
            // is the one in force.
            Model.Save((IRSProxyItem)library);
            library.Script = new RSHTMLString { Value = "def shout(text):\n    return text.upper() + '!'" };
            Model.Save((IRSProxyItem)library);
            dynamic script = Model.CreateNew(RSEntityTypes.RSPythonScript);
            script.Script = new RSHTMLString { Value = "item.UserName = shout('operator')" };
            Model.Save((IRSProxyItem)script);

            // Passing the script's ID to CreateNew makes the save run that script with the new
            // user bound as item.
            dynamic user = Model.CreateNew(RSEntityTypes.RSUser, ((IRSProxyItem)script).ID);
            Model.Save((IRSProxyItem)user);

            Assert.Equal("OPERATOR!", (string)user.UserName);
        }
    }
}
