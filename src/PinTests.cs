/*
 * Walks one cashier's PIN through ClubService on a temp database: hashing, lockout, unlock, a
 * shift that needs the PIN, rotation, disabling, and the owner's password change. The order
 * matters, because each Login or LoginPin changes who the service acts as, and the role checks
 * depend on that.
 */
using System;using System.Collections.Generic;using System.IO;

namespace ZalmeRia {
    public static class PinTests {
  static void Denied(Action action){bool failed=false;try{action();}catch{failed=true;}if(!failed)throw new Exception("PIN restriction failed");}
  public static void Run(List<string> log){
   string folder=Path.Combine(Path.GetTempPath(),"ZalmeRia-pin-tests-"+Guid.NewGuid().ToString("N"));
   using(var db=new Database(Path.Combine(folder,"pin.sqlite"))){
    var service=new ClubService(db);
    service.Setup("Owner","owner","test-password","PIN Test","T");
    service.SaveEmployee(0,"Cashier","cashier","123456","cashier",true);
    long id=db.One("SELECT id FROM users WHERE role='cashier'").N("id");
    string stored=db.One("SELECT pin_hash FROM staff_pins WHERE user_id="+id).S("pin_hash");
    // The stored hash must not contain the PIN digits as text.
    if(stored.Contains("123456"))throw new Exception("Plaintext PIN found");
    // After five wrong PINs even the correct one is refused, which shows the account is locked.
    for(int i=0;i<5;i++)Denied(()=>service.LoginPin(id,"000000"));
    Denied(()=>service.LoginPin(id,"123456"));
    // Only after the unlock does the correct PIN sign in, and from here the service acts as the
    // cashier.
    service.UnlockPin(id);service.LoginPin(id,"123456");
    // A plain OpenShift is refused while the PIN variant succeeds.
    Denied(()=>service.OpenShift(0));
    service.OpenShiftWithPin(0,"123456");
    service.CloseShift(0);
    // The cashier may not set a PIN, so the owner signs in again before editing the employee.
    Denied(()=>service.SetPin(id,"111111"));
    service.Login("owner","test-password");
    // Saving a new PIN makes the old one fail and the new one work.
    service.SaveEmployee(id,"Cashier","cashier","654321","cashier",true);
    Denied(()=>service.LoginPin(id,"123456"));
    service.LoginPin(id,"654321");
    service.Login("owner","test-password");
    // An empty PIN with the flag off disables the cashier, so the last valid PIN is refused.
    service.SaveEmployee(id,"Cashier","cashier","","cashier",false);
    Denied(()=>service.LoginPin(id,"654321"));
    Denied(()=>service.ChangeOwnPassword("wrong","New-password1"));
    service.ChangeOwnPassword("test-password","New-password1");
    service.Login("owner","New-password1");
   }
   log.Add("PASS PIN: hash, lockout, unlock, rotation, disabled cashier, required shift PIN, role checks, password change");
  }
 }
}
