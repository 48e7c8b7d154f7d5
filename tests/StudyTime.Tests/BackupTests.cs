/*
 * Checks moving data between stores: a full backup export and import, import of a study-timer
 * file, refusal of unknown formats, and the cloud snapshot that replaces data while keeping the
 * local timer. Each test works in fresh temporary folders from TimerTests.NewFolder, so no store
 * sees another's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using StudyTime;
using Xunit;
public class BackupTests {
 private static readonly string Today=Store.Day(DateTime.Today);
 private static readonly DateTime Epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
 /// <summary>
 /// Converts a time to milliseconds since the Unix epoch in UTC, the unit of the stores' *UtcMs
 /// fields.
 /// </summary>
 private static double Ms(DateTime time){return (time.ToUniversalTime()-Epoch).TotalMilliseconds;}
 /// <summary>
 /// Reads an exported file back as AppState so a test can compare against the CheckpointUtcMs it
 /// holds.
 /// </summary>
 private static AppState Parse(string raw){return new JavaScriptSerializer().Deserialize<AppState>(raw);}
 /// <summary>
 /// The running timer arrives as a finished session that ends at the export's checkpoint, not as an
 /// active timer; importing the same file again adds nothing because the ids are already present,
 /// and a later export reports 2 items and moves that end forward.
 /// </summary>
 [Fact] public void ExportWithRunningTimerImportsOnceAndLaterExportExtendsIt(){
  var store=new Store(TimerTests.NewFolder());var task=store.AddLongTask("考研","数学",Today,"",6000);var plan=store.AddPlan(Today,"高数","数学",60,task.Id);
  store.Begin(plan.Id,plan.Title,plan.Category);TimerTests.Pass(store,120);string file=TimerTests.NewFolder()+".json";store.Export(file);
  var other=new Store(TimerTests.NewFolder());Assert.Equal(4,other.Import(file));Assert.Equal(0,other.Import(file));
  Assert.Equal(plan.Id,other.State.Plans.Single().Id);Assert.Equal(task.Id,other.State.LongTasks.Single().Id);Assert.Null(other.State.Active);
  var session=other.State.Sessions.Single();Assert.Equal(store.State.Active.Id,session.Id);Assert.Equal(Parse(File.ReadAllText(file)).CheckpointUtcMs,session.Segments.Single().EndUtcMs);
  Thread.Sleep(20);store.Export(file);Assert.Equal(2,other.Import(file));Assert.Equal(Parse(File.ReadAllText(file)).CheckpointUtcMs,other.State.Sessions.Single().Segments.Single().EndUtcMs);
 }
 /// <summary>
 /// A 3600-second session spanning 23:00 to 01:00 is split into two 30-minute segments on either
 /// side of midnight, its empty topic falls back to the category name, and the timer running since
 /// ten minutes before export is closed at the export time with 600 seconds.
 /// </summary>
 [Fact] public void StudyTimerFileImportsWithCategorySplitDaysAndClosedTimer(){
  DateTime eleven=new DateTime(2026,1,1,23,0,0,DateTimeKind.Local),exported=new DateTime(2026,1,2,8,0,0,DateTimeKind.Utc);double e=Ms(exported),since=e-600000;
  string file=TimerTests.NewFolder()+".json";File.WriteAllText(file,"{\"app\":\"study-timer\",\"version\":1,\"exportedAt\":\"2026-01-02T08:00:00.000Z\",\"categories\":[{\"id\":\"c1\",\"name\":\"数学\"}],"
   +"\"sessions\":[{\"id\":\"s1\",\"topic\":\"\",\"categoryId\":\"c1\",\"startTs\":"+Ms(eleven)+",\"endTs\":"+Ms(eleven.AddHours(2))+",\"durationSec\":3600}],"
   +"\"activeTimer\":{\"id\":\"a1\",\"topic\":\"阅读\",\"categoryName\":\"英语\",\"startTs\":"+since+",\"elapsedMs\":0,\"runningSince\":"+since+",\"segments\":[]}}");
  var store=new Store(TimerTests.NewFolder());Assert.Equal(2,store.Import(file));
  var split=store.State.Sessions.Single(s=>s.Id=="s1");Assert.Equal("数学",split.Category);Assert.Equal("数学",split.Title);
  Assert.Equal(new[]{eleven,eleven.AddMinutes(30),eleven.AddHours(1),eleven.AddMinutes(90)}.Select(Ms),split.Segments.SelectMany(s=>new[]{s.StartUtcMs,s.EndUtcMs}));
  var closed=store.State.Sessions.Single(s=>s.Id=="a1");Assert.Equal("英语",closed.Category);Assert.Equal(600,closed.DurationSeconds,3);Assert.Equal(e,closed.Segments.Last().EndUtcMs);
 }
 /// <summary>
 /// A foreign app tag and a JSON array are both refused, and exporting over the store's own data
 /// file is refused.
 /// </summary>
 [Fact] public void UnknownFormatsAndExportOntoTheDataFileAreRefused(){
  var store=new Store(TimerTests.NewFolder());string file=TimerTests.NewFolder()+".json";
  File.WriteAllText(file,"{\"app\":\"other\",\"version\":1}");Assert.Throws<InvalidDataException>(()=>store.Import(file));
  File.WriteAllText(file,"[1,2]");Assert.Throws<InvalidDataException>(()=>store.Import(file));
  Assert.Throws<InvalidDataException>(()=>store.Export(store.DataFile));
 }
 /// <summary>
 /// The snapshot carries no active timer; applying it swaps in the source's plan, task and finished
 /// session while the target's own timer keeps running, and plain serialized state is refused as a
 /// snapshot.
 /// </summary>
 [Fact] public void SharedSnapshotReplacesDataButKeepsTheLocalTimer(){
  var source=new Store(TimerTests.NewFolder());var task=source.AddLongTask("考研","数学",Today,"",6000);var plan=source.AddPlan(Today,"高数","数学",60,task.Id);
  source.Begin("","数学","学习");TimerTests.Pass(source,660);var session=source.Finish();source.Begin("","英语","学习");
  string snapshot=source.SharedSnapshot();Assert.Null(Parse(snapshot).Active);
  var target=new Store(TimerTests.NewFolder());target.AddPlan(Today,"旧计划","其他",30);target.Begin("","物理","学习");string timer=target.State.Active.Id;target.ApplySharedSnapshot(snapshot);
  Assert.Equal(plan.Id,target.State.Plans.Single().Id);Assert.Equal(task.Id,target.State.LongTasks.Single().Id);Assert.Equal(session.Id,target.State.Sessions.Single().Id);
  Assert.Equal(timer,target.State.Active.Id);Assert.True(target.IsRunning);
  Assert.Throws<InvalidDataException>(()=>target.ApplySharedSnapshot(new JavaScriptSerializer().Serialize(target.State)));
 }
}
