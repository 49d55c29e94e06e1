/*
 * A Windows Forms tool that gathers a tenant code, recipient, active-user cap, end date and module
 * list, then signs that grant with the key opened from KeyFolder(). One button saves the signed
 * license as JSON in a .ytlicense file. The other builds a three-month trial zip: it copies a
 * fixed program package, swaps in the issuer key XML and trial license, and adds a text note. Both
 * paths open the key inside a using block, sign, and let it be disposed. Any exception ends up in
 * a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public class LicenseOwnerForm : Form {
 TextBox tenant=new TextBox{Width=530}, issued=new TextBox{Width=530,Text="owner@licensing.example"};
 /// <summary>
 /// The range runs from 0 to 1,000,000. The label treats 0 as assigning no cap, and the value is
 /// cast straight to int for MaxActiveUsers.
 /// </summary>
 NumericUpDown users=new NumericUpDown{Width=250,Minimum=0,Maximum=1000000,Value=3};
 DateTimePicker until=new TurkishDateTimePicker{Width=250,Value=DateTime.Today.AddYears(1),Format=DateTimePickerFormat.Short};
 CheckBox forever=new CheckBox{Text="Süresiz",AutoSize=true};
 CheckedListBox modules=new CheckedListBox{Width=530,Height=140,CheckOnClick=true};
 public LicenseOwnerForm(){
  Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  Text="SysaNix — Ana Yönetici";Size=new Size(720,850);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);
  var f=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(30)};Controls.Add(f);
  f.Controls.Add(new BrandWordmark{Name="ownerBrandWordmark",Width=530,Height=72});
  Add(f,"Lisans sahibi: owner@licensing.example");Add(f,"Bu araç bağımsız çalışır. Özel imza anahtarı bu Windows kullanıcısında korunur.");
  Add(f,"İşletme kodu");f.Controls.Add(tenant);Add(f,"Lisansın verildiği kişi / işletme");f.Controls.Add(issued);
  Add(f,"Etkin kullanıcı hakkı (0: sınır atanmaz)");f.Controls.Add(users);
  // When "Süresiz" is ticked, the picker is disabled and the signed grant gets a null EndsUtc.
  Add(f,"Bitiş tarihi");f.Controls.Add(until);f.Controls.Add(forever);forever.CheckedChanged+=delegate{until.Enabled=!forever.Checked;};
  // Every policy module starts out checked. Only the checked items become the grant's Modules
  // list.
  Add(f,"Etkin modüller");foreach(var m in LicensePolicy.Modules) modules.Items.Add(m,true);f.Controls.Add(modules);
  var b=new Button{Text="İmzalı lisans oluştur",AutoSize=true,Height=42};f.Controls.Add(b);
// StartsUtc is set five minutes in the past. EndsUtc is local midnight after the chosen day,
// converted to UTC, so the chosen day itself is included. For example, picking 10 March gives 11
// March 00:00 local time. This path does not check for an empty tenant or an empty module list.
b.Click+=delegate{try{var g=new LicenseGrant{Id=WireJson.Random(),Tenant=tenant.Text.Trim(),IssuedTo=issued.Text.Trim(),StartsUtc=DateTime.UtcNow.AddMinutes(-5),EndsUtc=forever.Checked?null:(DateTime?)until.Value.Date.AddDays(1).ToUniversalTime(),MaxActiveUsers=(int)users.Value,Modules=modules.CheckedItems.Cast<string>().ToList()};
   using(var key=OwnerSigningKey.OpenOrCreate(KeyFolder())){
    // Signing happens before the save dialog opens, so cancelling the dialog still leaves the key
    // opened or created.
    var signed=LicensePolicy.Sign(g,key);using(var d=new SaveFileDialog{Filter="İmzalı lisans|*.ytlicense",FileName=SafeFile(g.Tenant)+".ytlicense"})if(d.ShowDialog(this)==DialogResult.OK){File.WriteAllText(d.FileName,WireJson.Encode(signed),Encoding.UTF8);MessageBox.Show("Lisans imzalandı. Müşteri ana bilgisayarında Lisans ve modüller ekranından yüklenebilir.\nÖzel anahtar lisans dosyasına konulmadı.");}
   }
  }catch(Exception ex){MessageBox.Show(ex.Message);}};
  var trial=new Button{Text="3 aylık deneme paketi hazırla",AutoSize=true,Height=42};
  f.Controls.Add(trial);
  trial.Click+=delegate{CreateTrialPackage();};
var rec=new Button{Text="Yetkili hesap kurtarma",AutoSize=true};
f.Controls.Add(rec);
rec.Click+=delegate{OwnerRecoveryUI.Open(this);};
  Add(f,"Anahtar klasörü: "+KeyFolder());Add(f,"Müşteriye yalnız issuer-public.xml ve imzalı lisans verilir. signing-key.bin özel anahtardır.");
 }
 void CreateTrialPackage(){
  try{
   string tenantCode=tenant.Text.Trim(),client=issued.Text.Trim();
   // Unlike the plain license button, the trial requires a tenant code, a client name and at least
   // one module.
   if(string.IsNullOrWhiteSpace(tenantCode)||string.IsNullOrWhiteSpace(client)||modules.CheckedItems.Count==0)throw new InvalidOperationException("İşletme kodu, müşteri adı ve en az bir modül girin.");
   string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"SysaNix");
   string programPackage=Path.Combine(folder,"SysaNix-0.23-Program.zip");
   if(!File.Exists(programPackage))throw new FileNotFoundException("Müşteri program paketi bulunamadı. Önce SysaNix 0.23 Program paketini hazırlayın.",programPackage);
   // The trial starts exactly now with no backdating and ends three calendar months later. The
   // trial length therefore counts from package creation, not delivery.
   var now=DateTime.UtcNow;var grant=new LicenseGrant{Id=WireJson.Random(),Tenant=tenantCode,IssuedTo=client,StartsUtc=now,EndsUtc=now.AddMonths(3),MaxActiveUsers=(int)users.Value,Modules=modules.CheckedItems.Cast<string>().ToList()};
   SignedLicense signed;string issuerXml;
   // The signed license and the key's XML string are both captured before the key is disposed,
   // because the zip is written after the using block.
   using(var key=OwnerSigningKey.OpenOrCreate(KeyFolder())){signed=LicensePolicy.Sign(grant,key);issuerXml=key.ToXmlString(false);}
   using(var dialog=new SaveFileDialog{Filter="Müşteri 3 aylık deneme paketi|*.zip",InitialDirectory=folder,FileName=SafeFile(tenantCode)+"-3-Aylik-Deneme.zip"}){
    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
    // The archive is built in a .tmp file beside the target. A failure midway then leaves any
    // existing target untouched, and the finally block removes the leftover temp file.
    string tempPackage=dialog.FileName+".tmp";
    try{
     if(File.Exists(tempPackage))File.Delete(tempPackage);
     // FileMode.CreateNew throws if the temp file exists, which is why it is deleted first.
     using(var source=ZipFile.OpenRead(programPackage))using(var output=new FileStream(tempPackage,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))using(var archive=new ZipArchive(output,ZipArchiveMode.Create)){
      foreach(var entry in source.Entries){
       // These two entries are skipped so that the fresh ones added below are not duplicated.
       if(entry.FullName=="issuer-public.xml"||entry.FullName=="trial-license.ytlicense")continue;
       var copied=archive.CreateEntry(entry.FullName,CompressionLevel.Optimal);using(var src=entry.Open())using(var dst=copied.Open())src.CopyTo(dst);
      }
      AddZipText(archive,"issuer-public.xml",issuerXml);
      AddZipText(archive,"trial-license.ytlicense",WireJson.Encode(signed));
      AddZipText(archive,"3-AY-DENEME.txt","RALVOTO — 3 AYLIK DENEME\r\nİşletme kodu: "+tenantCode+"\r\nLisans oluşturulma zamanı: "+now.ToLocalTime().ToString("dd.MM.yyyy HH:mm")+"\r\nLisans bitişi: "+grant.EndsUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")+"\r\n\r\nBu paketi müşteriye kurulum sırasında verin. Lisans, ilk ana bilgisayar kurulumu sırasında otomatik yüklenir. Süre lisansın hazırlanmasıyla başlar; üç ayın tamamı için paketi teslim gününde hazırlayın.\r\n");
     }
     // The old target is deleted first because File.Move does not overwrite an existing file here.
     if(File.Exists(dialog.FileName))File.Delete(dialog.FileName);File.Move(tempPackage,dialog.FileName);
     MessageBox.Show("Müşteriye özel kurulum paketi hazır. Lisans ilk ana bilgisayar kurulumunda otomatik yüklenir. Üç aylık süre şimdi başladı.\n\nPaket: "+dialog.FileName+"\n\nPaket yalnız işletme kodu "+tenantCode+" için geçerlidir.","Deneme paketi hazır");
    }finally{if(File.Exists(tempPackage))File.Delete(tempPackage);}
   }
  }catch(Exception ex){MessageBox.Show(ex.Message,"Deneme paketi oluşturulamadı");}
 }
 /// <summary>
 /// Encoding.UTF8.GetBytes writes no byte-order mark, whereas File.WriteAllText with Encoding.UTF8
 /// does write one.
 /// </summary>
 static void AddZipText(ZipArchive archive,string name,string text){var entry=archive.CreateEntry(name,CompressionLevel.Optimal);using(var stream=entry.Open()){var data=Encoding.UTF8.GetBytes(text);stream.Write(data,0,data.Length);}}
 /// <summary>
 /// Only letters, digits, '-' and '_' are kept. For example, "Acme Ltd." becomes "AcmeLtd", and an
 /// all-symbol tenant yields an empty name.
 /// </summary>
 static string SafeFile(string value)=>new string(value.Where(c=>char.IsLetterOrDigit(c)||c=='-'||c=='_').ToArray());
 /// <summary>
 /// Labels wrap at 600 pixels wide and grow in height as needed.
 /// </summary>
 static void Add(FlowLayoutPanel f,string text){f.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(600,0),Margin=new Padding(4,9,4,5)});}
 /// <summary>
 /// Resolves to Documents\SysaNix\Lisans-Sahibi for the current Windows user.
 /// </summary>
 public static string KeyFolder()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"SysaNix","Lisans-Sahibi");
}
