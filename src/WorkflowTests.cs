/*
 * Runs an end-to-end club workflow against a fresh SQLite file in the temp folder, covering
 * booking deposits, checkout, refund, tariff change, sleep jobs, transfer and utilization. Each
 * Check adds a PASS line to the log or throws, which ends the run at the first failure. Steps
 * share one database and build on one another, so their order matters, and the file is deleted
 * even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalmeRia
{
 public static class WorkflowTests
 {
  /// <summary>
  /// A failing condition throws instead of being logged, so the log only ever holds passes.
  /// </summary>
  static void Check(bool ok,string title,List<string> log){if(!ok)throw new Exception("FAIL: "+title);log.Add("PASS: "+title);}
 public static void Run(List<string> log)
 {
  // A GUID in the name keeps parallel or repeated runs from sharing a database.
  var path=Path.Combine(Path.GetTempPath(),"ZalmeRia-workflow-"+Guid.NewGuid()+".sqlite");
  try{using(var db=new Database(path)){
   var s=new ClubService(db);s.Setup("Owner","owner","password123","Club","T");
   s.SavePlace(0,"PS","PS","","ready");s.SavePlace(0,"PS2","PS","","ready");
   s.SaveTariff(0,"Hour",200000,60);s.SaveTariff(0,"VIP",300000,60);s.SaveMethod("Cash",true);s.OpenShift(0);
   var now=ClubService.Now;
   // A deposit of 50000 on place 1 must appear in the cash expected for the shift.
   var book=s.BookWithDeposit(1,now,now+3600,"Guest","","",2,50000,1);
   Check(s.Expected(1)==50000,"Booking deposit enters current shift cash",log);
   var session=s.Start(1,1,60,"",2,book);
   Check(s.BookingCredit(session)==50000,"Booking deposit linked to session",log);
   // The final payment of 150000 plus the 50000 deposit covers the 200000 one-hour tariff, giving
   // an expected total of 200000.
   s.Finish(session);var sale=s.Checkout(session,0,0,0,"",1,150000,0,0,true);
   Check(s.Expected(1)==200000,"Final payment does not count deposit twice",log);
   Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=1"),now)=="free","Legacy cleaning flag cannot block a paid place",log);
   s.Refund(sale,"Refund");Check(s.Expected(1)==0,"Refund returns deposit and remaining payment",log);
   s.SavePlace(1,"PS","PS","","ready");
   s.SetSleepSettings(1,true,"payment",0,"http://localhost:9999/test");
   session=s.StartOpen(1,1,"",1,"",0);
   s.ChangeSessionTariff(session,2);
   // Moving the start back 1800 seconds means 30 minutes under the VIP tariff of 300000 per 60
   // minutes, which gives 150000.
   var later=ClubService.Now;db.Run("UPDATE sessions SET started="+(later-1800)+" WHERE id="+session);
   Check(ClubService.PlayAmount(s.Session(session),later)==150000,"Explicit tariff change recalculates open session",log);
   s.Finish(session);s.Checkout(session,0,0,0,"",1,s.Session(session).N("amount"),0,0,false);
   bool blocked=false;
   // The callback tries to start a game while the sleep job is in flight and expects that start to
   // throw.
   s.ProcessSleepJobs((ep,key)=>{
    try{s.StartOpen(1,1,"",1,"",0);}catch{blocked=true;}
    return true;
   });
   Check(blocked,"New game cannot race an in-flight sleep command",log);
   Check(db.Num("SELECT count(*) FROM console_jobs WHERE status='done'")==1,"Confirmed adapter command completes persisted job",log);
   session=s.StartOpen(1,1,"",1,"",0);s.Transfer(session,2);
   Check(db.Num("SELECT count(*) FROM session_places WHERE session_id="+session)==2,"Transfer records occupancy on both places",log);
   Check(db.Num("SELECT count(*) FROM session_places WHERE session_id="+session+" AND ended=0")==1,"Only destination occupancy remains open",log);
   // Shifting the utilization start and the condition records back 120 seconds, and the open
   // occupancy back 60, gives a fixed two-minute window.
   db.Run("UPDATE settings SET value="+Database.Q((now-120).ToString())+" WHERE key='utilization_since'");
   db.Run("UPDATE place_conditions SET at="+(now-120));
   db.Run("UPDATE session_places SET started="+(now-60)+" WHERE session_id="+session+" AND ended=0");
   Check(s.Utilization(now-120,now).Count==2,"Utilization covers each place",log);
   // Two minutes of cleaning on place 1 must keep their own column next to maintenance.
   db.Run("UPDATE place_conditions SET state='cleaning' WHERE place_id=1");
   // The expected value uses the same "0.0" format under the current culture, so it matches how
   // the report renders minutes.
   Check(s.Utilization(now-120,now)[0].S("УБОРКА (мин)")==(2m).ToString("0.0"),"Utilization keeps cleaning minutes apart from maintenance",log);
  }}finally{File.Delete(path);}
 }
}}
