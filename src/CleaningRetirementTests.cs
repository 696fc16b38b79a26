/*
 * Writes a place in state 'cleaning' and one in state 'broken', closes the database and opens the
 * file again. It expects the reopen to reset 'cleaning' to 'ready' and keep 'broken'.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalmeRia {
 public static class CleaningRetirementTests {
  public static void Run(List<string> log) {
   var path=Path.Combine(Path.GetTempPath(),"ZalmeRia-cleaning-"+Guid.NewGuid().ToString("N"),"club.sqlite");
   // The first Database is disposed before the second opens, so the checks see what opening an
   // existing file does.
   using(var db=new Database(path))db.Run("INSERT INTO places(name,kind,state) VALUES('Legacy','PS','cleaning'),('Repair','PS','broken')");
   using(var db=new Database(path)){
    if(db.One("SELECT state FROM places WHERE name='Legacy'").S("state")!="ready")throw new Exception("Legacy cleaning state was not retired");
    if(db.One("SELECT state FROM places WHERE name='Repair'").S("state")!="broken")throw new Exception("Maintenance state must be preserved");
    log.Add("PASS CLEANING: reopening legacy cache frees cleaning places and preserves maintenance");
   }
  }
 }
}
