/*
 * Tests session timing and pricing, place status, bookings, sleep jobs and restart persistence
 * against a new SQLite file. One ClubService runs the steps in order, and each step depends on the
 * state left by the one before: the same session id is paused, moved to place 2, finished and
 * paid, and later checks look at place 2. Check throws on the first failure. A second Database on
 * the same file then confirms that a paused session and the schema version survive reopening.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net; using System.Net.Http; using System.Net.Sockets; using System.Security; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using Velopack;
namespace ZalmeRia {
    public static class SessionTests {
        static void Check(bool ok, string title, List<string> log){ if(!ok)throw new Exception("FAIL: "+title); log.Add("PASS: "+title); }
        /// <summary>
        /// Counts any exception as the expected rejection.
        /// </summary>
        static void Reject(Action action, string title, List<string> log){ bool rejected=false; try{ action(); }catch{ rejected=true; } Check(rejected, title, log); }
        public static void Run(List<string> log){
            // Guid.ToString() with no format uses the hyphenated form, so each run gets a separate
            // file.
            string path=Path.Combine(Path.GetTempPath(),"ZalmeRia-sessions-"+Guid.NewGuid()+".sqlite");
            long id;
            using(Database db=new Database(path)){
                ClubService s=new ClubService(db); s.Setup("Owner","owner","password123","Club","T");
                s.SavePlace(0,"PS 1","PS","","ready"); s.SavePlace(0,"PS 2","PS","","ready");
                // At 200000 per 60 minutes, the checks below expect linear pricing by seconds:
                // 1800 s gives 100000, 2700 s gives 150000 and 5400 s gives 300000.
                s.SaveTariff(0,"Hourly",200000,60); s.SaveMethod("Cash",true);
                s.OpenShift(0);
                id=s.StartOpen(1,1,"Guest",1,"note",0); Row session=s.Session(id);
                Check(session.S("session_type")=="open" && ClubService.Elapsed(session,session.N("started"))==0,"Open starts at zero",log);
                Check(ClubService.PlayAmount(session,session.N("started")+1800)==100000,"30 minutes costs half hourly rate",log);
                Check(ClubService.PlayAmount(session,session.N("started")+2700)==150000,"45 minutes costs three quarters",log);
                Check(ClubService.PlayAmount(session,session.N("started")+5400)==300000,"90 minutes costs 1.5 hours",log);
                Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=1"),ClubService.Now)=="occupied","Open session is occupied",log);
                Reject(()=>s.StartOpen(1,1,"",1,"",0),"Duplicate open session prevented",log);
                // Moving the start 1800 seconds back gives the session elapsed time before it is
                // paused.
                db.Run("UPDATE sessions SET started="+(ClubService.Now-1800)+" WHERE id="+id); s.Pause(id);
                Row paused=s.Session(id);
                // While paused, elapsed time at Now and at Now+600 must match.
                Check(ClubService.Elapsed(paused,ClubService.Now+600)==ClubService.Elapsed(paused,ClubService.Now),"Paused timer frozen",log);
                Check(ClubService.PlayAmount(paused,ClubService.Now+600)==ClubService.PlayAmount(paused,ClubService.Now),"Unbilled pause freezes price",log);
                // A second Pause call resumes the session, and it must close exactly one pause
                // row.
                s.Pause(id); Check(db.Num("SELECT count(*) FROM session_pauses WHERE ended_at IS NOT NULL")==1,"Pause interval and employee persisted",log);
                // The session now sits on place 2, which the later status and sleep checks use.
                s.Transfer(id,2); Check(s.Session(id).N("place_id")==2,"Open transfer preserves session",log);
                // Finish stores the amount, and pricing an hour later must still return it.
                s.Finish(id); long finalAmount=s.Session(id).N("amount");
                Check(ClubService.PlayAmount(s.Session(id),ClubService.Now+3600)==finalAmount,"Finished price frozen",log);
                Reject(()=>s.Pause(id),"Cannot resume finished session",log);
                // Paying one unit less than the final amount must throw.
                Reject(()=>s.Checkout(id,0,0,0,"",1,finalAmount-1,0,0,false),"Invalid payment rejected",log);
                Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=2"),ClubService.Now)=="occupied","Unpaid finished session holds place",log);
                s.SetSleepSettings(2,true,"payment",0,"http://127.0.0.1:9999/standby");
                s.Checkout(id,0,0,0,"",1,finalAmount,0,0,false);
                // The delegate throws as if the console were offline; the payment must stay paid
                // while the job is marked failed.
                s.ProcessSleepJobs((endpoint,key)=>{throw new Exception("Offline console");});
                Check(db.Num("SELECT count(*) FROM sales WHERE status='paid'")==1 && db.Num("SELECT count(*) FROM console_jobs WHERE status='failed'")==1,"Console failure does not roll back payment",log);
                Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=2"),ClubService.Now)=="free","Paid session releases place",log);
                Reject(()=>s.Checkout(id,0,0,0,"",1,finalAmount,0,0,false),"Double payment prevented",log);
                // The job is retried and then cancelled, so a processor that counts calls must
                // never be called.
                s.RetrySleep(1); s.CancelSleep(1); int calls=0; s.ProcessSleepJobs((endpoint,key)=>{calls++;return true;});
                Check(calls==0,"Cancelled sleep never sent",log);
                long now=ClubService.Now;
                // Books place 1 from Now+600 to Now+1200 in seconds.
                s.Book(1,now+600,now+1200,"Booking","","");
                Row booked=db.One("SELECT * FROM places WHERE id=1");
                Check(s.GetGamingPlaceStatus(booked,now)=="reservation_soon","Upcoming booking orange",log);
                Check(s.GetGamingPlaceStatus(booked,now+600)=="reserved","Booking starts without manual state",log);
                // At exactly the end time the place is free, so the booking covers start up to but
                // not including its end.
                Check(s.GetGamingPlaceStatus(booked,now+1200)=="free","Half-open booking end frees place",log);
                Reject(()=>s.Book(1,now+900,now+1300,"Overlap","","")  ,"Booking overlap rejected",log);
                // A booking that starts exactly where the previous one ends is accepted.
                s.Book(1,now+1200,now+1500,"Adjacent","","");
                s.SavePlace(1,"PS 1","PS","","cleaning");
                Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=1"),now+600)=="reserved","Legacy cleaning does not block booking",log);
                s.SavePlace(1,"PS 1","PS","","broken");
                // A broken place reports maintenance even while bookings exist.
                Check(s.GetGamingPlaceStatus(db.One("SELECT * FROM places WHERE id=1"),now)=="maintenance","Maintenance highest priority",log);
                Reject(()=>s.StartOpen(1,1,"",1,"",0),"Maintenance prevents start",log);
                // With these billing settings on the hourly tariff, 600 s is raised to the 100000
                // minimum; 1801 s becomes 35 minutes, 35/60 of 200000 is 116666.67, and the check
                // expects 116700.
                s.SaveBilling(1,5,100000,false); id=s.StartOpen(2,1,"",1,"",0); Row marginSession=s.Session(id);
                Check(ClubService.PlayAmount(marginSession,marginSession.N("started")+600)==100000,"Minimum charge applies",log);
                Check(ClubService.PlayAmount(marginSession,marginSession.N("started")+1801)==116700,"Five-minute rounding uses whole tenge",log);
                // This session is left paused with 1000 seconds elapsed so the reopen check below
                // can find it.
                db.Run("UPDATE sessions SET started="+(now-1000)+" WHERE id="+id); s.Pause(id);
            }
            // Reopening must keep the paused flag, keep elapsed time frozen and leave user_version
            // at 2.
            using(Database db=new Database(path)){ClubService s=new ClubService(db);s.Login("owner","password123");var restored=s.Session(id);Check(restored.N("paused")==1&&ClubService.Elapsed(restored,ClubService.Now+500)==ClubService.Elapsed(restored,ClubService.Now),"Paused open session restores after restart",log);Check(db.Num("PRAGMA user_version")==2,"Schema upgrade idempotent",log);}
        }
    }
}
