/*
 * Checks CloudAccess subscription rules on an in-memory CloudState, changing one field at a time
 * from an active baseline. Reject counts only CloudDenied, so any other exception ends the run as
 * a failure. In some cases Validate runs first and must not throw, showing that account access
 * remains while new operations are refused.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Net; using System.Net.Http; using System.Net.Sockets; using System.Security; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using Velopack;
namespace ZalmeRia {
    public static class SubscriptionTests {
        static void Check(bool ok,string text,List<string>log){if(!ok)throw new Exception("FAIL SUBSCRIPTION: "+text);log.Add("PASS SUBSCRIPTION: "+text);}
        static void Reject(Action action,string text,List<string>log){bool r=false;try{action();}catch(CloudDenied){r=true;}Check(r,text,log);}
        public static void Run(List<string>log){
            // Baseline: a 72-hour offline lease, MaxSeen equal to now, and an active subscription
            // that expires in two days.
            DateTime now=DateTime.UtcNow;CloudState s=new CloudState{ClubId=Guid.NewGuid().ToString(),OfflineUntil=now.AddHours(72),MaxSeen=now,SubscriptionKnown=true,SubscriptionStatus="active",SubscriptionExpires=now.AddDays(2)};
            CloudAccess.ValidateSubscription(s,now);Check(true,"Active cached subscription allows new operations",log);
            // An expiry exactly equal to now is already refused.
            s.SubscriptionExpires=now;CloudAccess.Validate(s,now);Reject(()=>CloudAccess.ValidateSubscription(s,now),"Expiry blocks new operations but keeps account access",log);
            s.SubscriptionExpires=now.AddDays(5);s.SubscriptionStatus="cancelled";CloudAccess.Validate(s,now);Reject(()=>CloudAccess.ValidateSubscription(s,now),"Cancelled subscription does not lock history",log);
            // A MaxSeen an hour ahead of the given time makes the clock look as if it went
            // backwards.
            s.SubscriptionStatus="active";s.MaxSeen=now.AddHours(1);Reject(()=>CloudAccess.ValidateSubscription(s,now),"Clock rollback cannot revive access",log);
            s.MaxSeen=now;s.SubscriptionKnown=false;Reject(()=>CloudAccess.ValidateSubscription(s,now),"Missing server subscription fails closed",log);
            // An offline lease ending exactly at now is refused.
            s.SubscriptionKnown=true;s.OfflineUntil=now;Reject(()=>CloudAccess.ValidateSubscription(s,now),"Expired offline lease cannot grant new operations",log);
        }
    }
}
