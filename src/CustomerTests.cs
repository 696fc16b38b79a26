/*
 * Runs the customer directory checks with no cloud access, against a fresh SQLite club database in
 * a temp folder. The checks cover save identity, phone normalization, search, visit links,
 * archiving, isolation between databases and the cashier role. The steps share one store and one
 * customer, so their order matters.
 */
using System; using System.IO; using System.Collections.Generic;
namespace ZalmeRia {
 public static class CustomerTests { public static void Run(List<string> log) {
   Action<bool,string> Expect=(ok,name)=>{ if(!ok) throw new Exception("FAIL CUSTOMERS: "+name); log.Add("PASS CUSTOMERS: "+name); };
   string path=Path.Combine(Path.GetTempPath(),"ZalmeRia-customers-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); var db=new Database(Path.Combine(path,"club.sqlite"));
   try {
     // A place, a tariff and an open shift are prepared before the visit started below.
     var service=new ClubService(db); service.Setup("Owner","owner","Test-pass1","Club","T"); service.SavePlace(0,"PS1","PS","","ready"); service.SaveTariff(0,"Hour",100000,60); service.OpenShift(0);
     var store=new CustomerStore(service,null); var id=Guid.NewGuid().ToString(); var row=new Row{{"id",id},{"name","Анна"},{"phone","+7 (700) 123-45-67"},{"notes","Заметка ' без SQL"}}; store.Save(row).GetAwaiter().GetResult(); store.Save(row).GetAwaiter().GetResult(); var rows=store.List().GetAwaiter().GetResult();
     // Two saves of one id leave one row, and the phone "+7 (700) 123-45-67" is stored as
     // "+77001234567", which contains the searched digits "12345".
     Expect(rows.Count==1 && rows[0].S("phone")=="+77001234567","Stable save identity and phone normalization"); Expect(CustomerStore.Matches(rows[0],"анна") && CustomerStore.Matches(rows[0],"12345"),"Search by name and phone");
     long visit=service.StartOpen(1,1,"Анна",1,"",0); store.Link(id,visit).GetAwaiter().GetResult(); store.Link(id,visit).GetAwaiter().GetResult(); Expect(store.History(id).GetAwaiter().GetResult().Count==1,"Visit link is idempotent");
     // The visit is already linked to the first customer, so linking it to another customer must
     // throw.
     string other=Guid.NewGuid().ToString(); store.Save(new Row{{"id",other},{"name","Другой"}}).GetAwaiter().GetResult(); bool failed=false; try{store.Link(other,visit).GetAwaiter().GetResult();}catch{failed=true;} Expect(failed,"Existing visit cannot silently move to another customer");
     // After archiving, a new link throws and the single history entry remains.
     store.Archive(id,true).GetAwaiter().GetResult(); failed=false; try{store.Link(id,visit).GetAwaiter().GetResult();}catch{failed=true;} Expect(failed && store.History(id).GetAwaiter().GetResult().Count==1,"Archive preserves history and blocks new links");
     store.Archive(id,false).GetAwaiter().GetResult(); Expect(!CustomerStore.Archived(store.List().GetAwaiter().GetResult().Find(r=>r.S("id")==id)),"Customer restored from archive");
     using(var otherDb=new Database(Path.Combine(path,"other.sqlite"))){var s=new ClubService(otherDb);s.Setup("Owner","owner","Test-pass1","Other","T");Expect(new CustomerStore(s,null).List().GetAwaiter().GetResult().Count==0,"Local branch databases are isolated");}
     // Changing the in-memory role to cashier makes List throw.
     service.User["role"]="cashier"; failed=false; try{store.List().GetAwaiter().GetResult();}catch{failed=true;} Expect(failed,"Cashier cannot read customer directory");
   } finally { db.Dispose(); } } }
}
