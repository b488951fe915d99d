/*
 * Runs the plug-in's commands against the in-memory drawing. The constructor makes a new Document
 * the active one and clears the current Plant project, so each test starts with an empty model
 * space and no data links. AddText builds the texts the tests work on. xUnit does not run tests of
 * the same named collection in parallel, which matters here because the active document is static.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance;
using AlreNex.NozzleTags.Helpers;
using AlreNex.NozzleTags.Ribbon;
using Licensing;
using Localization;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NozzleTags.Tests
{
    [Collection("Active document")]
    public class CommandTests
    {
        private readonly Document _document = new Document();

        public CommandTests()
        {
            AcApp.DocumentManager.MdiActiveDocument = _document;
            PlantApplication.CurrentProject = null;
        }

        /// <summary>
        /// Adds a text "N1" with ACI colour 3 to model space. When marked is true, the text also
        /// gets xdata from XDataHelper.WriteXData with Messages.b() and the strings "1F" and "N1".
        /// The tests below expect only these marked texts to be treated as nozzle tags.
        /// </summary>
        private DBText AddText(bool marked)
        {
            Database database = _document.Database;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            DBText text = new DBText { TextString = "N1", Color = Color.FromColorIndex(ColorMethod.ByAci, 3) };
            NozzleTagWriter.OpenModelSpace(transaction, database).AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            if (marked)
            {
                XDataHelper.WriteXData(transaction, database, text, Messages.b(), "1F", "N1");
            }

            transaction.Commit();
            return text;
        }

        [Fact]
        public void RemoveButtonErasesOnlyTheMarkedTagsAndReportsTheCount()
        {
            DBText first = AddText(marked: true);
            DBText second = AddText(marked: true);
            DBText other = AddText(marked: false);

            // The handler is run the way the ribbon runs it, with a null parameter. The two marked
            // texts should give the count 2 in the editor transcript.
            new RibbonCommandHandler("REMOVENOZZLETAGS").Execute(null);

            Assert.True(first.IsErased);
            Assert.True(second.IsErased);
            Assert.False(other.IsErased);
            Assert.Contains("Removed 2 nozzle tag(s).", _document.Editor.Transcript);
        }

        [Fact]
        public void WriterWithoutDataLinksSaysSoAndAddsNothing()
        {
            // The one unmarked text makes model space hold exactly one entity. With no current
            // project, the writer must leave that count at one.
            AddText(marked: false);

            NozzleTagWriter.WriteTags(_document);

            using Transaction transaction = _document.Database.TransactionManager.StartTransaction();
            Assert.Single(NozzleTagWriter.OpenModelSpace(transaction, _document.Database));
            Assert.Contains("No Plant project data links", _document.Editor.Transcript);
        }

        [Fact]
        public void CounterRecolorsAndCountsOnlyTheMarkedTags()
        {
            DBText marked = AddText(marked: true);
            DBText other = AddText(marked: false);
            // The stored colour is read before recolouring, so the asserts compare against
            // whatever the settings hold. The unmarked text must keep its ACI colour.
            Color stored = ColorSettingsStore.LoadColor();

            Assert.Equal(1, NozzleTagCounter.RecolorNozzleTags());

            Assert.Equal(stored.ColorMethod, marked.Color.ColorMethod);
            Assert.Equal((stored.Red, stored.Green, stored.Blue), (marked.Color.Red, marked.Color.Green, marked.Color.Blue));
            Assert.True(other.Color.IsByAci);
        }
    }
}
