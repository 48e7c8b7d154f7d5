/*
 * Checks the timer and storage: the goal's range, dropping short timers, study content on the
 * latest stretch, reopening after a crash, and recovery of a damaged data file from backups. It
 * also provides NewFolder, Pass and AroundToday, which the other test classes share.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using StudyTime;
using Xunit;
public class TimerTests {
 /// <summary>
 /// Returns a unique path under the temp folder without creating it; tests use it both as a store
 /// folder and, with ".json" added, as a file path.
 /// </summary>
 internal static string NewFolder(){return Path.Combine(Path.GetTempPath(),"studytime-"+Guid.NewGuid().ToString("N"));}
 /// <summary>
 /// Stands for the given time passed on the running timer.
 /// </summary>
 internal static void Pass(Store store,double seconds){store.State.Active.RunningSinceUtcMs-=seconds*1000;}
 /// <summary>
 /// Time that ran back across midnight counts for yesterday, so both days are summed.
 /// </summary>
 internal static double AroundToday(Store store,string planId=null){return store.SecondsOn(Store.Day(DateTime.Today),planId)+store.SecondsOn(Store.Day(DateTime.Today.AddDays(-1)),planId);}
 /// <summary>
 /// 90 is kept and read back by a new store, while 0 and 1441 are refused and leave the saved goal
 /// at 90.
 /// </summary>
 [Fact] public void GoalIsKeptAndRefusedOutsideItsRange(){
  string dir=NewFolder();var store=new Store(dir);store.SetGoal(90);Assert.Equal(90,new Store(dir).State.GoalMinutes);
  Assert.Throws<InvalidDataException>(()=>store.SetGoal(0));Assert.Throws<InvalidDataException>(()=>store.SetGoal(1441));
  Assert.Equal(90,store.State.GoalMinutes);Assert.Equal(90,new Store(dir).State.GoalMinutes);
 }
 /// <summary>
 /// Pausing and resuming flip IsRunning; finishing with almost no time returns null and leaves no
 /// session or content, while 660 seconds gives a record that is also the only session.
 /// </summary>
 [Fact] public void TimerUnderTenMinutesIsDroppedAndLongerIsKept(){
  var store=new Store(NewFolder());store.Begin("","数学","学习");store.TogglePause();Assert.False(store.IsRunning);store.TogglePause();Assert.True(store.IsRunning);
  Assert.Null(store.Finish());Assert.Null(store.State.Active);Assert.Empty(store.State.Sessions);Assert.Empty(store.State.ContentEntries);
  store.Begin("","数学","学习");Pass(store,660);var record=store.Finish();
  Assert.Equal(660,record.DurationSeconds,0);Assert.Same(record,store.State.Sessions.Single());Assert.Equal(660,AroundToday(store),0);
 }
 /// <summary>
 /// Pausing and resuming opens a second segment, and the content entry found follows that segment;
 /// text is trimmed and kept on disk, while 10001 characters or a null entry id are refused.
 /// </summary>
 [Fact] public void ContentIsKeptTrimmedOnTheLatestStretch(){
  string dir=NewFolder();var store=new Store(dir);store.Begin("","英语","学习");Pass(store,60);store.TogglePause();store.TogglePause();Thread.Sleep(20);store.TogglePause();
  var entry=store.FindLatestContent(store.State.Active.Id);Assert.Equal(store.State.Active.Segments[1].StartUtcMs,entry.StartUtcMs);
  store.SetStudyContent(entry.Id,"  背单词 50 个\n");Assert.Equal("背单词 50 个",new Store(dir).FindLatestContent(entry.SessionId).Content);
  Assert.Throws<InvalidDataException>(()=>store.SetStudyContent(entry.Id,new string('字',10001)));Assert.Throws<InvalidDataException>(()=>store.SetStudyContent(null,"x"));
 }
 /// <summary>
 /// A store reopened while the timer was running comes back paused, with the segment ending at the
 /// last saved checkpoint, and reports a notice.
 /// </summary>
 [Fact] public void RunningTimerReopensPausedAtItsCheckpoint(){
  string dir=NewFolder();var store=new Store(dir);store.Begin("","物理","学习");Pass(store,60);store.Save();
  var reopened=new Store(dir);Assert.False(reopened.IsRunning);Assert.Equal(store.State.CheckpointUtcMs,reopened.State.Active.Segments.Single().EndUtcMs);Assert.NotEqual("",reopened.LoadNotice);
 }
 /// <summary>
 /// After goals 90 and then 100 the .bak holds 90, so the broken file is replaced from it and kept
 /// as a damaged-*.json copy; with no backups at all, opening throws and the broken file stays
 /// unchanged.
 /// </summary>
 [Fact] public void DamagedFileIsRestoredFromTheNewestBackupAndKept(){
  string dir=NewFolder();var store=new Store(dir);store.SetGoal(90);store.SetGoal(100);File.WriteAllText(store.DataFile,"{broken");
  var reopened=new Store(dir);Assert.Equal(90,reopened.State.GoalMinutes);Assert.NotEqual("",reopened.LoadNotice);Assert.Equal("{broken",File.ReadAllText(Directory.GetFiles(dir,"damaged-*.json").Single()));
  // Without the .bak the daily backup, the day's first state, is next; without both the file stays as it is.
  File.Delete(store.DataFile+".bak");File.WriteAllText(store.DataFile,"{broken");Assert.Equal(120,new Store(dir).State.GoalMinutes);
  Directory.Delete(Path.Combine(dir,"backups"),true);File.WriteAllText(store.DataFile,"{broken");Assert.Throws<InvalidDataException>(()=>new Store(dir));Assert.Equal("{broken",File.ReadAllText(store.DataFile));
 }
}
