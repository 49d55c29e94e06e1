/*
 * Prepares an administrator's preview of replacing the current business data with a backup. Both
 * sides are validated, record counts are compared side by side, and hashes plus the role and
 * revision are stored. Matches can then confirm that the restore still applies to the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RestoreReviewCount{public string Name;public int Before,After;}
public sealed class RestoreReview {
 public string Source,BusinessBefore,BusinessAfter,Role;
 public DateTime? CreatedUtc;
 public long Revision;
 public BusinessData Candidate;
 public List<RestoreReviewCount> Counts=new List<RestoreReviewCount>();
 string sourceHash,candidateHash;
 public static RestoreReview Prepare(BusinessData current,BusinessData backup,string role,long revision,string source,DateTime? created) {
  // Only the exact role string "Yönetici" is accepted.
  if(role!="Yönetici")throw new UnauthorizedAccessException("Yedek geri yükleme yönetici yetkisi gerektirir.");
  if(current==null||backup==null)throw new ArgumentException("Mevcut kayıt ve doğrulanmış yedek gerekli.");
  // Validate runs on clones of both sides. The source hash below is taken from current itself, not
  // from its clone.
  var cur=WireJson.Clone(current);cur.Validate();var next=WireJson.Clone(backup);next.Validate();
  var r=new RestoreReview{Source=source,BusinessBefore=current.Business,BusinessAfter=next.Business,Role=role,Revision=revision,CreatedUtc=created,Candidate=next,sourceHash=WireJson.Hash(WireJson.Encode(current)),candidateHash=WireJson.Hash(WireJson.Encode(next))};
  Action<string,int,int>add=(n,b,a)=>r.Counts.Add(new RestoreReviewCount{Name=n,Before=b,After=a});
  // Nine count rows are added, always in this order. All entries, active entries and cancelled
  // entries are listed separately, so a restore that only changes cancellation status is still
  // visible.
  add("Ürün / hizmet kartları",current.Items.Count,next.Items.Count);add("Cari hesap kartları",current.Parties.Count,next.Parties.Count);add("Tüm hareketler (iptaller dahil)",current.Entries.Count,next.Entries.Count);
  add("Etkin hareketler",current.Entries.Count(x=>!x.Cancelled),next.Entries.Count(x=>!x.Cancelled));
  add("İptal edilmiş hareketler",current.Entries.Count(x=>x.Cancelled),next.Entries.Count(x=>x.Cancelled));
  add("Servis kayıtları",current.Services.Count,next.Services.Count);add("Üretim iş emirleri",current.ProductionJobs.Count,next.ProductionJobs.Count);
  add("Belge ödeme eşleştirmeleri",current.Settlements.Count,next.Settlements.Count);add("Kasa vardiyaları",current.CashShifts.Count,next.CashShifts.Count);
  return r;
 }
 /// <summary>
 /// Fails if the data, role or revision differ from when the review was prepared, or if Candidate
 /// was changed afterwards.
 /// </summary>
 public bool Matches(BusinessData data,string role,long revision){return data!=null&&Candidate!=null&&role==Role&&revision==Revision&&sourceHash==WireJson.Hash(WireJson.Encode(data))&&candidateHash==WireJson.Hash(WireJson.Encode(Candidate));}
}
