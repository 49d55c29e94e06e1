/*
 * Builds a preview of a production completion or cancellation before anything is saved. Complete
 * and Cancel apply the change to a copy of the business data, validate it, and pass both states to
 * Build. Build reads the job's costs, the affected entries and the changed stock balances from
 * that pair. It also stores hashes of both states, so Matches can confirm later that neither the
 * live data nor the candidate has changed since the preview.
 */
using System; using System.Collections.Generic; using System.Linq;
public sealed partial class ProductionReview {
 public string Job, Product, ProductUnit, Recipe, Kind, SourceHash, CandidateHash;
 public DateTime Date; public decimal Qty, Material, Labor, Overhead, UnitCost, Minutes; public bool Cancellation, PreviouslyCompleted;
 public List<ProductionReviewMovement> Movements = new List<ProductionReviewMovement>();
 public List<ProductionReviewStock> Stocks = new List<ProductionReviewStock>();
 public BusinessData Candidate;
 /// <summary>
 /// Subcontracted jobs (non-empty OutsideOrder) are refused here. Trace choices are attached to the
 /// job before CompleteProduction runs, so the completion can use them. Validation runs on the
 /// candidate, and ValidateChange checks the change with the "Yönetici" role before any review is
 /// built.
 /// </summary>
 public static ProductionReview Complete(BusinessData source, string id, DateTime date, decimal labor, decimal overhead, decimal minutes, Dictionary<string, TraceSelection> traces){
  if (source == null) throw new ArgumentException("İşletme verisi gerekli."); var next=WireJson.Clone(source); var job=next.ProductionJobs.FirstOrDefault(x=>x.Id==id); if (job==null) throw new ArgumentException("İş emrini listeden seçin."); if (!string.IsNullOrEmpty(job.OutsideOrder)) throw new ArgumentException("Fason üretimini Fason ve dış işçilik ekranından bedeliyle birlikte yönetin."); if (traces!=null) job.TraceChoices=WireJson.Clone(traces); next.CompleteProduction(id,date,labor,overhead,minutes); next.Validate(); BusinessServer.ValidateChange(source,next,"Yönetici"); return Build(source,next,id,false,date);
 }
 public static ProductionReview Cancel(BusinessData source, string id){
  // A cancellation review carries the current local time as its date instead of a caller-supplied
  // one.
  if (source == null) throw new ArgumentException("İşletme verisi gerekli."); var next=WireJson.Clone(source); if(!next.ProductionJobs.Any(x=>x.Id==id)) throw new ArgumentException("İş emrini listeden seçin."); next.CancelProduction(id); next.Validate(); BusinessServer.ValidateChange(source,next,"Yönetici"); return Build(source,next,id,true,DateTime.Now);
 }
 static ProductionReview Build(BusinessData source, BusinessData next, string id, bool cancellation, DateTime date){
  // Each Single lookup throws if the job, recipe or product is missing or duplicated.
  // PreviouslyCompleted comes from the job as it stood in source: it is true when that job already
  // had a Group.
  var job=next.ProductionJobs.Single(x=>x.Id==id); var recipe=next.Recipes.Single(x=>x.Id==job.Recipe); var prior=source.ProductionJobs.Single(x=>x.Id==id); var r=new ProductionReview{Job=id,Product=next.Items.Single(x=>x.Id==recipe.Product).Name,ProductUnit=next.Items.Single(x=>x.Id==recipe.Product).Unit ?? "Adet",Recipe=recipe.Name+" / v"+recipe.Version,Kind=cancellation ? "Üretim iptali" : "Üretimi tamamlama",Date=date,Qty=job.Qty,Material=job.MaterialCost,Labor=job.LaborCost,Overhead=job.OverheadCost,UnitCost=next.ProductionUnitCost(job),Minutes=job.Minutes,Cancellation=cancellation,PreviouslyCompleted=!string.IsNullOrEmpty(prior.Group),Candidate=next,SourceHash=WireJson.Hash(WireJson.Encode(source)),CandidateHash=WireJson.Hash(WireJson.Encode(next))};
  // On completion, the affected entries are those whose Id is absent from source. On cancellation,
  // they are entries now cancelled that were still active in source.
  var entries=cancellation ? next.Entries.Where(e=>e.Cancelled&&source.Entries.Any(old=>old.Id==e.Id&&!old.Cancelled)).ToList() : next.Entries.Where(e=>!source.Entries.Any(old=>old.Id==e.Id)).ToList();
  // Trace shows the lot when there is one, otherwise the serials joined with commas. It is empty
  // when the entry has no tracking.
  foreach(var e in entries){var i=next.Items.Single(x=>x.Id==e.Item);var t=e.Tracking;r.Movements.Add(new ProductionReviewMovement{Kind=(cancellation?"İptal: ":"")+e.Type,Item=i.Id,Name=i.Name,Unit=i.Unit ?? "Adet",Qty=e.Qty,From=e.From,To=e.To,Trace=t==null?"":!string.IsNullOrEmpty(t.Lot)?t.Lot:string.Join(", ",t.Serials??new List<string>())});}
  // Items are visited once each, in ordinal Id order. A depot row is added only when that item's
  // balance differs between source and next.
  foreach(var item in entries.Select(e=>e.Item).Distinct().OrderBy(x=>x,StringComparer.Ordinal)){var i=next.Items.Single(x=>x.Id==item);foreach(var d in next.Warehouses){decimal b=source.Stock(item,d.Id),a=next.Stock(item,d.Id);if(b!=a)r.Stocks.Add(new ProductionReviewStock{Item=item,Name=i.Name,Unit=i.Unit ?? "Adet",Depot=d.Id,Before=b,After=a});}}
  return r;
 }
 /// <summary>
 /// Returns false if current has changed since Build, or if Candidate was modified after the review
 /// was made.
 /// </summary>
 public bool Matches(BusinessData current){return current!=null&&Candidate!=null&&SourceHash==WireJson.Hash(WireJson.Encode(current))&&CandidateHash==WireJson.Hash(WireJson.Encode(Candidate));}
}
