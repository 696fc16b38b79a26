/*
 * Checks CabinAudio.Due and CabinAudio.Minutes against one mutable session row. Each passing check
 * adds a PASS line to log, and the first failure throws. Later steps edit the same row, so their
 * order matters.
 */
using System;
using System.Collections.Generic;

namespace ZalmeRia {
 public static class CabinAudioTests {
  public static void Run(List<string> log) {
   // With ends 2000 and a 15-minute threshold, the warning window is 1100 to 1119.
   var session=new Row{{"session_type","prepaid"},{"status","open"},{"paused","0"},{"ended_at","0"},{"ends","2000"}};
   Action<bool,string> check=(ok,name)=>{ if(!ok) throw new Exception("FAIL AUDIO: "+name); log.Add("PASS AUDIO: "+name); };
   check(!CabinAudio.Due(session,15,1099) && CabinAudio.Due(session,15,1100),"Warning starts at configured threshold");
   check(!CabinAudio.Due(session,15,1120),"Old warnings are not played after late startup");
   session["paused"]="1"; check(!CabinAudio.Due(session,15,1100),"Paused session is silent");
   // Moving ends to 2600 shifts the 15-minute due time to 1700, so 1100 no longer matches.
   session["paused"]="0"; session["ends"]="2600"; check(!CabinAudio.Due(session,15,1100) && CabinAudio.Due(session,15,1700),"Extension moves warning to new deadline");
   // A zero threshold puts due at ends itself, so the window is 2600 to 2619.
   check(CabinAudio.Due(session,0,2600) && !CabinAudio.Due(session,0,2620),"End announcement has bounded delivery window");
   session["ended_at"]="2600"; check(!CabinAudio.Due(session,0,2600),"Finished session is silent");
   session["ended_at"]="0"; session["session_type"]="open"; check(!CabinAudio.Due(session,0,2600),"Open-ended session is silent");
   check(CabinAudio.Minutes("15,5,0,5").Length==3,"Duplicate thresholds removed");
   // "-1" parses as an integer but fails the 0–120 range check, so Minutes throws.
   bool invalid=false; try{ CabinAudio.Minutes("-1"); }catch{ invalid=true; } check(invalid,"Invalid threshold rejected");
  }
 }
}
