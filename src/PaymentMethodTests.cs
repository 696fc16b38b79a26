/*
 * Checks how CloudSync fills and maps the local methods table from a cloud snapshot, using a temp
 * SQLite file. An empty payment_methods list must still yield the three built-in methods, and
 * PaymentCode must return each one's cloud code. Re-applying the snapshot must not add rows.
 * Inactive and unknown ids must throw, and custom codes must pass through.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;

namespace ZalmeRia {
    public static class PaymentMethodTests {
  static void Check(bool ok,string message,List<string> log){if(!ok)throw new Exception("FAIL PAYMENT METHODS: "+message);log.Add("PASS PAYMENT METHODS: "+message);}
  public static void Run(List<string> log){
   string path=Path.Combine(Path.GetTempPath(),"ZalmeRia-methods-"+Guid.NewGuid().ToString("N")+".sqlite");
   using(var db=new Database(path)){
    // CloudSync gets no cloud access object, so only its local database work runs.
    var sync=new CloudSync(db,null);
    sync.ApplySnapshot(new Dictionary<string,object>{{"payment_methods",new object[0]}});
    Check(db.Num("SELECT count(*) FROM methods WHERE active=1")==3,"Empty cloud catalog supplies website built-in methods",log);
    foreach(string code in new[]{"cash","card","kaspi"}){
     long local=db.Num("SELECT id FROM methods WHERE cloud_code="+Database.Q(code));
     Check(sync.PaymentCode(local)==code,"Exact server payment code: "+code,log);
    }
    // The cash column must sum to 1 across all rows.
    Check(db.Num("SELECT sum(cash) FROM methods")==1,"Only cash contributes to cash drawer",log);
    sync.ApplySnapshot(new Dictionary<string,object>{{"payment_methods",new object[0]}});
    // The second empty snapshot must leave the row count at 3 rather than inserting the built-ins
    // again.
    Check(db.Num("SELECT count(*) FROM methods")==3,"Repeated snapshot preserves method IDs without duplicates",log);
    long cash=db.Num("SELECT id FROM methods WHERE cloud_code='cash'");
    // EnsurePaymentMethods runs after the deactivation and must not turn cash back on, so
    // PaymentCode on it throws.
    db.Run("UPDATE methods SET active=0 WHERE id="+cash);sync.EnsurePaymentMethods();
    bool archived=false;try{sync.PaymentCode(cash);}catch{archived=true;}
    Check(archived,"Archived method stays disabled and cannot be paid",log);
    // Id 9999 has no row and must throw rather than map to a fallback code.
    bool unknown=false;try{sync.PaymentCode(9999);}catch{unknown=true;}Check(unknown,"Unknown method does not silently become other",log);
    db.Run("INSERT INTO methods(name,cash,cloud_code) VALUES('Transfer',0,'bank_transfer')");
    Check(sync.PaymentCode(db.Num("SELECT id FROM methods WHERE name='Transfer'"))=="bank_transfer","Custom server codes are preserved",log);
   }
  }
 }
}
