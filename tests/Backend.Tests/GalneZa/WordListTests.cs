/*
 * Drives the word-list main form and its link dialog in process against the test database,
 * reaching private controls and click handlers by reflection. The linking test opens the modal
 * dialog from the main form and lets a 100 ms WinForms timer act as the user. The timer ticks the
 * B list in the dialog, clicks Link, and then reads and closes the message box that follows.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Backend.Tests.GaltaNias;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;
using GalneZa;
using Xunit;

namespace Backend.Tests.GalneZa
{
    // 023's word-list tool on the test database; WinForms under xvfb-run (.ci/test).
    public class WordListTests
    {
        private static string NewItem(App app, string type, string title)
        {
            OGaltaNiaItem item = new OGaltaNiaItem(type) { Application = app };
            Assert.True(item.NewItem("", type));
            item.ItemDataRow["TITLE"] = title;
            Assert.True(item.Commit());
            return item.ItemKey;
        }

        /// <summary>
        /// Reads a private instance field by name, such as a control made by the designer.
        /// </summary>
        private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Calls a private event handler the way a click would, with the object itself as sender
        /// and empty event arguments.
        /// </summary>
        private static void Call(object o, string name) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { o, EventArgs.Empty });

        // Mono's message box keeps its text in a field of its form
        private static string TextOf(Form box, string tag) => box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(box) as string).FirstOrDefault(x => x != null && x.Contains(tag));

        [Fact] // J31
        public void DialogLinksCheckedListToSelectedBook()
        {
            App app = ItemModelTests.NewApp();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string list1 = NewItem(app, "WORDLIST", "A-" + tag), list2 = NewItem(app, "WORDLIST", "B-" + tag);
            string book = NewItem(app, "CONTAINER", "Book " + tag);

            frmMain main = new frmMain(app);
            ListBox books = Field<ListBox>(main, "lbxBooks");
            books.SelectedIndex = books.Items.IndexOf("Book " + tag);   // as a click in the window's list
            string shown = null;
            bool linked = false;
            // The WinForms timer ticks on the UI thread while the modal dialog's message loop
            // runs, so it can act while OpenWordListDialog is still blocked.
            Timer t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
                frmChkWordList dlg = Application.OpenForms.OfType<frmChkWordList>().FirstOrDefault(f => f.Visible);
                // A message box is looked for before the dialog; its text is kept only if it
                // contains this run's tag.
                if (box != null) { shown = TextOf(box, tag); box.Close(); }
                else if (dlg != null && !linked)
                {
                    // linked makes the check and the click happen once, even though the dialog
                    // stays visible over later ticks.
                    linked = true;
                    Field<CheckedListBox>(dlg, "lbxChkWordLists").SetItemChecked(Field<CheckedListBox>(dlg, "lbxChkWordLists").Items.IndexOf("B-" + tag), true);
                    // BeginInvoke lets this tick return before the click handler runs; a message
                    // box the handler opens is then caught by a later tick.
                    dlg.BeginInvoke((Action)(() => Call(dlg, "btnLink_Click")));
                }
            };
            t.Start();
            main.OpenWordListDialog(); // returns when the dialog hid itself
            t.Stop();

            Assert.Equal(list2, app.Item.QueryField("WORDLIST_KEY", book));
            Assert.Equal(list2, main.SelectedBookWordListKey);
            Assert.Equal("The word list 'B-" + tag + "' is linked to the book 'Book " + tag + "'.", shown);

            // A second dialog under the same main form shows the stored link: only the B list is
            // checked and Link is disabled. Cancelling it changes nothing.
            frmChkWordList again = new frmChkWordList();
            again.Parent = main;
            again.Show();
            CheckedListBox lbx2 = Field<CheckedListBox>(again, "lbxChkWordLists");
            Assert.Equal(new[] { lbx2.Items.IndexOf("B-" + tag) }, lbx2.CheckedIndices.Cast<int>());
            Assert.False(Field<Button>(again, "btnLink").Enabled);
            Call(again, "btnCancel_Click");
            Assert.Equal(list2, app.Item.QueryField("WORDLIST_KEY", book));
        }
    
        [Fact]
        public void ListsComeAfterAddNewAndNoBookMeansNoLink()
        {
            App app = ItemModelTests.NewApp();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string key = NewItem(app, "WORDLIST", "Z-" + tag);
            frmMain main = new frmMain(app);

            // The first entry carries no key, and every later entry is "title|key".
            Assert.DoesNotContain("|", (string)main.WordListItems[0]);
            Assert.Contains("Z-" + tag + "|" + key, main.WordListItems.Cast<string>().Skip(1));
            Assert.All(main.WordListItems.Cast<string>().Skip(1), e => Assert.Equal(2, e.Split('|').Length));
            Assert.Equal(-1, Field<ListBox>(main, "lbxBooks").Items.IndexOf("Z-" + tag)); // a word list is no book
            // With no book selected, SetWordListKey refuses and returns false.
            Assert.Equal("", main.SelectedBookName);
            Assert.False(main.SetWordListKey(key));
        }
    }
}
