/*
 * These nested classes hold the state behind the App form's callbacks. Each one bundles controls
 * and an owner reference, and exposes methods used as event handlers or lookup predicates. Data
 * changes go through owner.Commit or CommitTrade with a lambda. A dialog is closed and a page
 * redrawn only when that call returns true. Print profiles live per document in
 * owner.printProfiles. They are seeded from the preference store, rewritten on each control
 * change, and a loading flag blocks writes while Load applies values. Capacity, recipe,
 * production, completion and label scopes read grid and control values into requests and pass them
 * to owner methods, reporting exceptions on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

partial class App:Form{
/// <summary>
/// Refunds an unused advance. CommitTrade receives PostRefund as the change to apply, and only on
/// success is the dialog closed and the advance page reloaded.
/// </summary>
private sealed class AdvanceRefundScope{
 public RefundDialogScope dialogScope;public AdvanceScope advanceScope;public Entry source;public ComboBox finance;public NumericUpDown amount;
 public void Refund(){if(advanceScope.owner.CommitTrade("Avans / belge ödeme işlemi",PostRefund)){dialogScope.d.Close();advanceScope.owner.AdvancePage();}}
 /// <summary>
 /// The type depends on the source: "Müşteri avansı" gives a customer advance refund, and any other
 /// type gives a supplier refund. Id and Group are separate fresh GUIDs in "N" form (32 hex digits,
 /// no dashes). AdvanceOf links the refund to advanceScope.id.
 /// </summary>
 public void PostRefund(BusinessData next){next.Post(new Entry{Id=Guid.NewGuid().ToString("N"),Group=Guid.NewGuid().ToString("N"),Type=source.Type=="Müşteri avansı"?"Müşteri avans iadesi":"Tedarikçi avans iadesi",AdvanceOf=advanceScope.id,FinanceAccount=advanceScope.owner.Key(finance),Amount=amount.Value,Date=DateTime.Now,Note="Kullanılmayan avans iadesi"});}
}
private sealed class PeriodLockScope{
 public TurkishDateTimePicker through;public TextBox reason;public App owner;
 /// <summary>
 /// The &amp;&amp; short-circuits, so Commit runs only after the user answers Yes. The page redraws
 /// only when the commit also succeeds. .Date drops the picker's time part, so the lock covers the
 /// whole chosen day.
 /// </summary>
 public void Lock(){if(MessageBox.Show("Seçilen tarih ve öncesine yeni mali hareket veya iptal kaydedilemeyecek. Devam?","Dönem kilidi",MessageBoxButtons.YesNo)==DialogResult.Yes&&owner.Commit(()=>owner.data.LockPeriod(through.Value.Date,reason.Text)))owner.PeriodPage();}
 /// <summary>
 /// Reopening takes only the reason text; no date is passed.
 /// </summary>
 public void Reopen(){if(MessageBox.Show("Son dönem kilidi gerekçesiyle açılacak; geçmiş işlem izi korunur. Devam?","Dönem açılışı",MessageBoxButtons.YesNo)==DialogResult.Yes&&owner.Commit(()=>owner.data.ReopenPeriod(reason.Text)))owner.PeriodPage();}
}
private sealed class PaperMatchScope{
 public PrintProfile profile;public string driverName;
 /// <summary>
 /// &amp;&amp; binds tighter than ||, so each Paper test pairs with its own Kind test. For example,
 /// a profile with Paper "A5" and an A4-kind size under another name gives false. A size whose
 /// PaperName equals driverName matches regardless of the profile.
 /// </summary>
 public bool Matches(PaperSize x){return x.PaperName==driverName||profile.Paper=="A4"&&x.Kind==PaperKind.A4||profile.Paper=="A5"&&x.Kind==PaperKind.A5;}
}
private sealed class PrintSettingsScope{
 /// <summary>
 /// The loading flag is true only inside Load. It makes Store a no-op so that control changes made
 /// while loading don't overwrite the profile being loaded.
 /// </summary>
 public PreferenceStore preference;public ComboBox documents,printers,papers,direction;public FlowLayoutPanel dimensions;public NumericUpDown w,h;public bool loading;
 public Action fillPapers,store,load;public TextBox input;public Label result;public App owner;
 /// <summary>
 /// Rebuilds the paper list. The five fixed entries come first, then each driver size as "Sürücü: "
 /// plus its name, with duplicates skipped.
 /// </summary>
 public void FillPapers(){
  papers.Items.Clear();
  papers.Items.AddRange(new object[]{"A4","A5","Termal 58 mm","Termal 80 mm","Özel ölçü (mm)"});
  if(printers.SelectedItem!=null){
   // The driver is queried by the printer's display text. A failure shows a message, but the fixed
   // entries stay usable.
   try{PrinterSettings settings=new PrinterSettings{PrinterName=printers.Text};foreach(PaperSize size in settings.PaperSizes){string name="Sürücü: "+size.PaperName;if(!papers.Items.Contains(name))papers.Items.Add(name);}}
   catch(Exception e){MessageBox.Show("Yazıcı kâğıt bilgisi okunamadı: "+e.Message);}
  }
  // After any refresh the first entry, "A4", is selected. Load then restores the profile's paper
  // if the rebuilt list holds it.
  papers.SelectedIndex=0;
 }
 /// <summary>
 /// Only the in-memory dictionary is updated, replacing the whole profile. It is persisted to the
 /// preference store by SaveProfile.
 /// </summary>
 public void Store(){if(loading||documents.SelectedItem==null)return;owner.printProfiles[documents.Text]=new PrintProfile{Printer=printers.Text,Paper=papers.Text,Direction=direction.Text,Width=w.Value,Height=h.Value};}
 public void Load(){
  loading=true;PrintProfile profile;
  // Lookup order: the in-memory dictionary first, then the preference key "printer:"+document. A
  // stored profile that fails ValidPrintProfile is dropped. A valid one is cached so later loads
  // skip the store.
  if(!owner.printProfiles.TryGetValue(documents.Text,out profile)){profile=preference.Get<PrintProfile>("printer:"+documents.Text);if(!owner.ValidPrintProfile(profile))profile=null;if(profile!=null)owner.printProfiles[documents.Text]=profile;}
  // Default when nothing is found: document names containing "etiketi" get a custom size of 50 x
  // 30 mm. Other documents get A4 with width 80 and height 150. Printer and Direction are left
  // unset.
  if(!owner.printProfiles.TryGetValue(documents.Text,out profile))profile=new PrintProfile{Paper=documents.Text.Contains("etiketi")?"Özel ölçü (mm)":"A4",Width=documents.Text.Contains("etiketi")?50:80,Height=documents.Text.Contains("etiketi")?30:150};
  // If the profile's printer isn't in the list, the first printer is chosen, or none (-1) when the
  // list is empty.
  if(printers.Items.Contains(profile.Printer))printers.SelectedItem=profile.Printer;else printers.SelectedIndex=printers.Items.Count>0?0:-1;
  // Papers are refilled before the paper is selected, because the list depends on the chosen
  // printer.
  fillPapers();
  if(papers.Items.Contains(profile.Paper))papers.SelectedItem=profile.Paper;
  direction.SelectedItem=profile.Direction;w.Value=profile.Width;h.Value=profile.Height;
  loading=false;
 }
 public void DocumentChanged(object s,EventArgs e){load();}
 /// <summary>
 /// While loading, Load refills papers itself, so this handler does nothing.
 /// </summary>
 public void PrinterChanged(object s,EventArgs e){if(!loading){fillPapers();store();}}
 /// <summary>
 /// Width and height inputs are enabled only for the custom-size paper entry.
 /// </summary>
 public void PaperChanged(object s,EventArgs e){dimensions.Enabled=papers.Text=="Özel ölçü (mm)";store();}
 public void DirectionChanged(object s,EventArgs e){store();}
 public void WidthChanged(object s,EventArgs e){store();}
 public void HeightChanged(object s,EventArgs e){store();}
 /// <summary>
 /// Stores first, so the preview uses the current control values rather than the last stored ones.
 /// </summary>
 public void Preview(){store();owner.PreviewDocument(documents.Text,owner.printProfiles[documents.Text]);}
 /// <summary>
 /// Saves under the same "printer:" key that Load reads. The result of Set decides which message is
 /// shown.
 /// </summary>
 public void SaveProfile(){store();if(preference.Set<PrintProfile>("printer:"+documents.Text,owner.printProfiles[documents.Text]))MessageBox.Show("Bu belge için yazıcı/kâğıt seçiminiz bu bilgisayarda ve kullanıcı hesabınızda korunur.");else MessageBox.Show("Profil kaydedilemedi: "+preference.LastError);}
 /// <summary>
 /// On Enter, SuppressKeyPress keeps the key out of the text box. The trimmed code, or an
 /// empty-barcode note, is shown, and the input is cleared for the next scan.
 /// </summary>
 public void BarcodeKeyDown(object s,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;result.Text=string.IsNullOrWhiteSpace(input.Text)?"Boş barkod alındı.":"Alınan barkod: "+input.Text.Trim();input.Clear();}}
}
private sealed class DialogCloseScope{
 public Form dialog;
 public void Close(){dialog.Close();}
}
private sealed class BarcodeAliasScope{
 public App owner;public DataGridView grid;
 /// <summary>
 /// The first cell of the current row is taken as the item id.
 /// </summary>
 public void EditAliases(){if(grid.CurrentRow!=null)owner.BarcodeAliasesEditor((string)grid.CurrentRow.Cells[0].Value);}
}
private sealed class ItemScope{
 public App owner;public string id;
 public bool Matches(ItemCard x){return x.Id==id;}
}
private sealed class DialogScope{
 public Form dialog;internal Form d;
}
private sealed class BarcodeEditorScope{
 public DialogScope dialogScope;public ItemScope itemScope;public ItemCard item;public DataGridView grid;public Action fill;public TextBox code,unit;public NumericUpDown factor;
 public void Fill(){
  // Single throws when no item, or more than one, has this id.
  item=itemScope.owner.data.Items.Single(x=>x.Id==itemScope.id);
  grid.Rows.Clear();
  // A null AlternateBarcodes list is treated as empty.
  foreach(ProductBarcode barcode in item.AlternateBarcodes??new List<ProductBarcode>())grid.Rows.Add(barcode.Code,barcode.Unit,barcode.Factor);
 }
 public void RowSelected(object s,EventArgs e){
  if(grid.CurrentRow==null)return;
  // Convert turns a null cell into an empty string or 0, so blank rows don't throw here.
  code.Text=Convert.ToString(grid.CurrentRow.Cells[0].Value);unit.Text=Convert.ToString(grid.CurrentRow.Cells[1].Value);factor.Value=Convert.ToDecimal(grid.CurrentRow.Cells[2].Value);
 }
 /// <summary>
 /// The grid is refilled only after the commit succeeds.
 /// </summary>
 public void Save(){if(itemScope.owner.Commit(()=>itemScope.owner.data.SetProductBarcode(itemScope.id,code.Text,unit.Text,factor.Value)))fill();}
 /// <summary>
 /// Clears the selection and resets to defaults for a new entry: unit "Koli" and factor 1.
 /// </summary>
 public void New(){grid.ClearSelection();code.Clear();unit.Text="Koli";factor.Value=1;code.Focus();}
 public void Remove(){
  if(grid.CurrentRow==null)return;
  string selected=Convert.ToString(grid.CurrentRow.Cells[0].Value);
  // Button2 (No) is the default, so pressing Enter doesn't remove the barcode.
  if(MessageBox.Show(dialogScope.dialog,"Bu ek barkod kaldırılacak. Eski hareketler ve ana barkod korunur. Devam?","Ek barkod",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  // Every alternate with the selected code is removed, not just the first.
  if(itemScope.owner.Commit(()=>itemScope.owner.data.Items.Single(x=>x.Id==itemScope.id).AlternateBarcodes.RemoveAll(x=>x.Code==selected)))fill();
 }
}
private sealed class CapacityScope{
 public TurkishDateTimePicker start,end;public NumericUpDown minutes;public CheckBox saturday,sunday;public List<CapacityOverride> exceptions;public DataGridView grid;public App owner;
 public void EditCalendar(){owner.EditCapacityCalendar(exceptions,start.Value,end.Value);}
 public void ShowPlan(){
  try{
   // EndEdit commits a cell still being edited before the rows are read.
   grid.EndEdit();
   // Overrides is a WireJson clone, so the request doesn't share the list that EditCalendar
   // changes.
   CapacityRequest request=new CapacityRequest{StartDay=CapacityCalendar.Day(start.Value),EndDay=CapacityCalendar.Day(end.Value),DailyMinutes=minutes.Value,Saturday=saturday.Checked,Sunday=sunday.Checked,Overrides=WireJson.Clone<List<CapacityOverride>>(exceptions)};
   foreach(DataGridViewRow row in grid.Rows){
    // Equals(value, true) passes only a boxed true. Null and false rows are skipped.
    if(!Equals(row.Cells[0].Value,true))continue;
    decimal total;
    // Parsing uses the current culture and allows whitespace, a leading sign and a decimal point,
    // but no group separators. Under a comma-decimal culture "90,50" gives 90.5, while "1.000"
    // fails. Any failure aborts the whole plan through the catch below.
    if(!decimal.TryParse(Convert.ToString(row.Cells[5].Value,CultureInfo.CurrentCulture),NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.CurrentCulture,out total))throw new ArgumentException("Seçili emirlerde geçerli toplam dakika girin. Örnek: 90 veya 90,50.");
    request.JobMinutes.Add((string)row.Cells[1].Value,total);
   }
   owner.ShowCapacityPlan(request);
  }catch(Exception e){owner.ShowOperationProblem(e.Message,"Kapasite planı",false);}
 }
}
private sealed class RecipeJobScope{
 /// <summary>
 /// These small predicate classes pair a job or recipe with lookups by id.
 /// </summary>
 public CapacityScope capacityScope;public ProductionJob job;
 public bool IsJobRecipe(ProductRecipe r){return r.Id==job.Recipe;}
}
private sealed class RecipeProductScope{
 public RecipeJobScope jobScope;public CapacityScope capacityScope;public ProductRecipe recipe;
 public bool IsRecipeProduct(ItemCard i){return i.Id==recipe.Product;}
}
private sealed class CapacityPlanScope{
 /// <summary>
 /// copy is the request the plan was built from. It is reused by Refresh and SaveScenario.
 /// </summary>
 public CapacityRequest copy;public DataGridView jobs,days,slices;public App owner;
 public void Refresh(){try{owner.ShowCapacityPlan(copy);}catch(Exception e){owner.ShowOperationProblem(e.Message,"Kapasite yenileme",false);}}
 public void ExportJobs(){owner.ExportGrid(jobs,"kapasite-emir-plani");}
 public void ExportDays(){owner.ExportGrid(days,"kapasite-gunluk");}
 public void ExportSlices(){owner.ExportGrid(slices,"kapasite-is-dagilimi");}
 public void SaveScenario(){owner.SaveCapacityScenario(copy);}
}
private sealed class ProductionScope{
 public DataGridView recipes,jobs;public App owner;
 /// <summary>
 /// First throws if the row's id isn't among the recipes.
 /// </summary>
 public void EditRecipe(){if(recipes.CurrentRow!=null)owner.RecipeEditor(owner.data.Recipes.First(x=>x.Id==(string)recipes.CurrentRow.Cells[0].Value));}
 public void PublishRecipe(){if(recipes.CurrentRow!=null&&owner.Commit(()=>owner.data.PublishRecipe((string)recipes.CurrentRow.Cells[0].Value)))owner.ProductionPage();}
 public void ShowNeeds(){if(jobs.CurrentRow!=null)owner.ProductionNeeds((string)jobs.CurrentRow.Cells[0].Value);}
 public void ShowPlan(){if(jobs.CurrentRow!=null)owner.ShowMultiLevelPlan((string)jobs.CurrentRow.Cells[0].Value);}
 public void Complete(){if(jobs.CurrentRow!=null)owner.ProductionCompleteEditor((string)jobs.CurrentRow.Cells[0].Value);}
 public void Cancel(){if(jobs.CurrentRow==null)return;owner.CancelProductionReviewed((string)jobs.CurrentRow.Cells[0].Value);}
 public void Export(){owner.ExportGrid(jobs,"uretim-is-emirleri");}
}
private sealed class RecipeItemScope{
 public ProductionScope productionScope;public ProductRecipe recipe;
 public bool IsProduct(ItemCard x){return x.Id==recipe.Product;}
}
private sealed class JobScope{
 public ProductionScope productionScope;public ProductionJob job;
 public bool IsRecipe(ProductRecipe x){return x.Id==job.Recipe;}
 /// <summary>
 /// Matches entries of the job's group that haven't been cancelled.
 /// </summary>
 public bool IsJobEntry(Entry x){return x.Group==job.Group&&!x.Cancelled;}
}
private sealed class JobRecipeItemScope{
 public JobScope jobScope;public ProductionScope productionScope;public ProductRecipe recipe;
 public bool IsProduct(ItemCard x){return x.Id==recipe.Product;}
}
private sealed class RecipeDialogScope{
 public Form dialog;
}
private sealed class RecipeEditorScope{
 public RecipeDialogScope dialogScope;public TextBox name;public ComboBox product;public NumericUpDown basis;public ComboBox material;public DataGridView grid;public App owner;
 public void AddMaterial(){
  if(material.SelectedItem==null)return;
  // First throws if the combo's key matches no item.
  ItemCard item=owner.data.Items.First(IsMaterial);
  // Column order is id, name, quantity, waste, cost. A new line starts at quantity 1, waste 0 and
  // the item's purchase price.
  grid.Rows.Add(item.Id,item.Name,1m,0m,item.PurchasePrice);
 }
 public void RemoveMaterial(){if(grid.CurrentRow!=null)grid.Rows.Remove(grid.CurrentRow);}
 public void Save(){
  try{
   grid.EndEdit();
   // ReadLine skips the name column. ReadDecimal labels each value so a parse error names its
   // field, and that error reaches the message box below.
   List<RecipeLine> lines=grid.Rows.Cast<DataGridViewRow>().Select(ReadLine).ToList();
   // The dialog closes and the page redraws only on a successful commit.
   if(owner.Commit(()=>owner.data.CreateRecipe(name.Text,owner.Key(product),basis.Value,lines))){dialogScope.dialog.Close();owner.ProductionPage();}
  }catch(Exception e){MessageBox.Show(e.Message);}
 }
 public bool IsMaterial(ItemCard x){return x.Id==owner.Key(material);}
 RecipeLine ReadLine(DataGridViewRow row){return new RecipeLine{Item=(string)row.Cells[0].Value,Qty=owner.ReadDecimal(row.Cells[2].Value,"Miktar"),WastePercent=owner.ReadDecimal(row.Cells[3].Value,"Fire"),UnitCost=owner.ReadDecimal(row.Cells[4].Value,"Maliyet")};}
}
private sealed class RecipeLineScope{
 public RecipeEditorScope editorScope;public RecipeDialogScope dialogScope;public RecipeLine line;
 public bool IsLineItem(ItemCard x){return x.Id==line.Item;}
}
private sealed class JobDialogScope{
 public Form dialog;
}
private sealed class PlanJobScope{
 public JobDialogScope dialogScope;public ComboBox recipe;public NumericUpDown qty;public ComboBox from,to;public TurkishDateTimePicker due;public TextBox center;public ComboBox orders;public App owner;
 public void Plan(){if(owner.Commit(()=>owner.data.PlanProduction(owner.Key(recipe),qty.Value,owner.Key(from),owner.Key(to),due.Value.Date,center.Text,owner.Key(orders)))){dialogScope.dialog.Close();owner.ProductionPage();}}
}
private sealed class NeedsScope{
 public DataGridView grid;public App owner;public string id;
 public void Export(){owner.ExportGrid(grid,"malzeme-ihtiyaci");}
 public void ShowPlan(){owner.ShowMultiLevelPlan(id);}
}
private sealed class RequirementScope{
 public NeedsScope needsScope;public MaterialRequirement requirement;
 public bool IsItem(ItemCard x){return x.Id==requirement.Item;}
}
private sealed class CompletionScope{
 public App owner;public string id;
}
private sealed class CompletionDialogScope{
 public Form dialog;
}
private sealed class CompletionReviewScope{
 /// <summary>
 /// Each traceChoices function is invoked when Complete runs, so its selection is read at
 /// confirmation time.
 /// </summary>
 public CompletionDialogScope dialogScope;public CompletionScope jobScope;public Dictionary<string,Func<TraceSelection>> traceChoices;public NumericUpDown labor,overhead,minutes;
 public void Complete(){
  try{
   // The role check applies only when remote is set. Without a remote connection no role is
   // required.
   if(jobScope.owner.remote!=null&&jobScope.owner.remote.Role!="Yönetici")throw new UnauthorizedAccessException("Üretim kaydı işletme yöneticisi yetkisi gerektirir.");
   // Review and commit are separate steps. CommitProductionReview decides whether the built review
   // is applied.
   ProductionReview review=ProductionReview.Complete(jobScope.owner.data,jobScope.id,DateTime.Now,labor.Value,overhead.Value,minutes.Value,traceChoices.ToDictionary(x=>x.Key,x=>x.Value()));
   if(jobScope.owner.CommitProductionReview(review)){dialogScope.dialog.Close();jobScope.owner.ProductionPage();}
  }catch(Exception e){jobScope.owner.ShowOperationProblem(e.Message,"Üretim kontrolü",false);}
 }
}
private sealed class FooterScope{
 public FlowLayoutPanel footer,actions;public Button back;
 public void Resize(object s,EventArgs e){
  // Each label's width is capped at the footer width minus 10, and never below 200, so text wraps.
  // For example, a 150-pixel footer gives 200. Height 0 leaves the height unlimited.
  foreach(Label label in footer.Controls.OfType<Label>())label.MaximumSize=new Size(Math.Max(200,footer.ClientSize.Width-10),0);
  actions.Width=Math.Max(200,footer.ClientSize.Width-10);
 }
 public void FocusBack(object s,EventArgs e){back.Focus();}
}
private sealed class ReviewScope{
 public App owner;public ProductionReview review;
 /// <summary>
 /// owner.data becomes a clone of the candidate, so it shares no objects with the review.
 /// </summary>
 public void Apply(){owner.data=WireJson.Clone<BusinessData>(review.Candidate);}
}
private sealed partial class LabelPageScope{
 public List<ProductLabelTemplate> templates;public ComboBox templateBox;public TextBox templateName,search;public ComboBox product;public Action fillItems;public ComboBox printers;public Label status;
 public NumericUpDown width,height,margin,font,copies;public ComboBox kind;public CheckBox businessName,showName,showPrice,showBarcode,showCode;public PictureBox picture;
 public Func<ProductLabelTemplate> read;public Func<ProductLabelContent> item;public Action clear,preview,load;public App app;public string selectedItem;
 public void FillItems(){
  LabelItemFilter scope=new LabelItemFilter();scope.owner=this;
  // The item to keep is the current combo key, or selectedItem when nothing is selected yet.
  scope.keep=product.SelectedItem==null?selectedItem:app.Key(product);
  product.Items.Clear();
  List<ItemCard> items=app.data.Items.Where(scope.Matches).ToList();
  product.Items.AddRange(items.Select(x=>x.Id+" | "+x.Name+" | "+x.Barcode).ToArray());
  int index=items.FindIndex(scope.IsKept);
  // The kept item is reselected if it survived the filter; otherwise the first item is selected.
  if(product.Items.Count>0)product.SelectedIndex=index>=0?index:0;
 }
 public void SearchChanged(object s,EventArgs e){fillItems();}
 public void FillPrinters(){
  // The current choice is remembered so it stays selected after the list is rebuilt, if that
  // printer is still installed.
  string selected=Convert.ToString(printers.SelectedItem);
  printers.Items.Clear();
  try{
   printers.Items.AddRange(PrinterSettings.InstalledPrinters.Cast<string>().ToArray());
   if(printers.Items.Contains(selected))printers.SelectedItem=selected;else if(printers.Items.Count>0)printers.SelectedIndex=0;
   status.Text=printers.Items.Count==0?"Windows'ta yazıcı yok. Yazıcının üretici sürücüsünü kurun ve 'Yazıcıları yenile'ye basın.":printers.Items.Count+" Windows yazıcısı bulundu. İş göndermeden önce doğru yazıcıyı seçin.";
  }catch(Exception e){status.Text="Yazıcı listesi alınamadı: "+e.Message;}
 }
 public ProductLabelTemplate ReadTemplate(){
  ProductLabelTemplate template=new ProductLabelTemplate{Name=templateName.Text.Trim(),Width=width.Value,Height=height.Value,Margin=margin.Value,FontSize=font.Value,BarcodeType=kind.Text,Printer=Convert.ToString(printers.SelectedItem),ShowBusiness=businessName.Checked,ShowName=showName.Checked,ShowPrice=showPrice.Checked,ShowBarcode=showBarcode.Checked,ShowCode=showCode.Checked};
  // Validate is expected to throw for bad settings. Preview and Print catch that and show it in
  // the status label.
  template.Validate();
  return template;
 }
 public ProductLabelContent ReadItem(){
  if(product.SelectedItem==null)throw new ArgumentException("Önce kayıtlı bir ürün seçin.");
  ItemCard card=app.data.Items.First(IsSelectedProduct);
  // The price is the Gross from TaxMath.Calculate on today's effective price, using the card's VAT
  // rate and tax-included flag. A null unit becomes "Adet".
  return new ProductLabelContent{Business=app.data.Business,Name=card.Name,Barcode=card.Barcode,Price=TaxMath.Calculate(MarketManagement.EffectivePrice(card,DateTime.Today),0m,card.VatRate,card.TaxIncluded).Gross,Unit=card.Unit??"Adet"};
 }
 /// <summary>
 /// The image is detached before it is disposed, so the PictureBox never paints a disposed bitmap.
 /// </summary>
 public void ClearPicture(){Image old=picture.Image;picture.Image=null;if(old!=null)old.Dispose();}
 public void Preview(){
  try{
   // The new bitmap is rendered before the old one is cleared. On failure the old image is still
   // cleared, so a stale label isn't shown.
   Bitmap bitmap=ProductLabelRenderer.Preview(read(),item());
   clear();picture.Image=bitmap;
   status.Text="Önizleme hazır; ekrandaki görüntü ölçeklidir. Baskı ölçüsü: "+width.Value+" x "+height.Value+" mm. Önce tek etiketle deneyin.";
  }catch(Exception e){clear();status.Text="Etiket hazırlanamadı: "+e.Message;}
 }
 public void Print(){try{app.ShowBatchLabels(read());}catch(Exception e){status.Text=e.Message;}}
}
}
