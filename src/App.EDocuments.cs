using System;
using System.Windows.Forms;

partial class App : Form {
 /// <summary>Asks for a text (at least five characters); null when cancelled.</summary>
 string Ask(string title,string prompt){return BusinessData.PromptText(prompt,title,500,this,title);}
 /// <summary>Keeps a change that a page has already made to data (saved to the file, or sent to the server); in the trial area its new e-document events get the actor that a local commit stamps.</summary>
 void Ok(){if(remote==null)foreach(var e in data.EDocumentHistory)if(string.IsNullOrEmpty(e.Actor))e.Actor="Yerel deneme";Save();}
 /// <summary>The width left for the source column once the id, kind, state and amount columns have theirs.</summary>
 static int SourceColumnWidth(int described){return Math.Max(160,described-82-160-120);}
 /// <summary>The height of the grid's visible rows plus half its header, so that with the other half of the header the last row shows whole.</summary>
 static int VisibleRowsHeight(DataGridView grid){return grid.Rows.GetRowsHeight(DataGridViewElementStates.Visible)+grid.ColumnHeadersHeight/2+2;}
}
