/*
 * Keeps a study timer's data (daily plans, long tasks, finished sessions, at most one timer in
 * progress, and a note for each running span) in one JSON file, and applies each edit as a
 * transaction. The constructor loads the file. If the file fails validation it falls back to the
 * .bak copy and then to the newest daily backup, and it pauses any timer that was still running at
 * the last checkpoint. Public mutators go through Change, which snapshots the state as JSON, runs
 * the edit and calls Save. Save stamps the checkpoint, validates, and writes through a temporary
 * file; on any exception the snapshot is restored and the exception is rethrown. Times are UTC
 * milliseconds since the Unix epoch, and days are yyyy-MM-dd strings; import and shared snapshots
 * merge other copies of the data into this one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace StudyTime {
/// <summary>
/// A span of study time in UTC epoch milliseconds. Validate requires End to be greater than Start,
/// and requires each segment in a list to start no earlier than the previous one ends.
/// </summary>
public sealed class TimeSegment {
 public double StartUtcMs{get;set;}
 public double EndUtcMs{get;set;}
 public TimeSegment(){}
 public TimeSegment(double start,double end){StartUtcMs=start;EndUtcMs=end;}
}
/// <summary>
/// A target for one day. Date is yyyy-MM-dd, Validate limits TargetMinutes to 1–1440, and an empty
/// LongTaskId means the plan is not linked to a long task.
/// </summary>
public sealed class StudyPlan {
 public string Id{get;set;}
 public string Date{get;set;}
 public string Title{get;set;}
 public string Category{get;set;}
 public int TargetMinutes{get;set;}
 public bool Done{get;set;}
 public string LongTaskId{get;set;}
 public StudyPlan(){LongTaskId="";}
}
/// <summary>
/// An empty DueDate means no due date; otherwise Validate requires it to be on or after StartDate.
/// GoalMinutes may reach 525600, the number of minutes in 365 days.
/// </summary>
public sealed class LongTask {
 public string Id{get;set;}
 public string Title{get;set;}
 public string Category{get;set;}
 public string StartDate{get;set;}
 public string DueDate{get;set;}
 public int GoalMinutes{get;set;}
 public bool Done{get;set;}
}
/// <summary>
/// A finished record. DurationSeconds must match the sum of Segments within 0.02 s. Finish reuses
/// the timer's Id here, which keeps the session tied to its content entries.
/// </summary>
public sealed class StudySession {
 public string Id{get;set;}
 public string PlanId{get;set;}
 public string LongTaskId{get;set;}
 public string Title{get;set;}
 public string Category{get;set;}
 public double DurationSeconds{get;set;}
 public List<TimeSegment> Segments{get;set;}
 public StudySession(){PlanId="";LongTaskId="";Segments=new List<TimeSegment>();}
}
/// <summary>
/// Segments hold completed running spans. RunningSinceUtcMs is non-null only while running, and the
/// open span from it to now is added to Segments only when the timer pauses.
/// </summary>
public sealed class ActiveTimer {
 public string Id{get;set;}
 public string PlanId{get;set;}
 public string LongTaskId{get;set;}
 public string Title{get;set;}
 public string Category{get;set;}
 public List<TimeSegment> Segments{get;set;}
 public double? RunningSinceUtcMs{get;set;}
 public ActiveTimer(){PlanId="";LongTaskId="";Segments=new List<TimeSegment>();}
}
/// <summary>
/// A note for one running span of a timer. Its Id is derived from SessionId and StartUtcMs by
/// ContentId, so the same span always maps to the same entry.
/// </summary>
public sealed class StudyContentEntry {
 public string Id{get;set;}
 public string SessionId{get;set;}
 public string PlanId{get;set;}
 public string LongTaskId{get;set;}
 public string Title{get;set;}
 public string Category{get;set;}
 public string Content{get;set;}
 public double StartUtcMs{get;set;}
 public double EndUtcMs{get;set;}
 public StudyContentEntry(){LongTaskId="";Content="";}
}
/// <summary>
/// The persisted root. CheckpointUtcMs is the time of the last save, and it limits how much time a
/// running timer is credited after a restart.
/// </summary>
public sealed class AppState {
 public int Version{get;set;}
 public int GoalMinutes{get;set;}
 public List<StudyPlan> Plans{get;set;}
 public List<StudySession> Sessions{get;set;}
 public List<LongTask> LongTasks{get;set;}
 public ActiveTimer Active{get;set;}
 public double CheckpointUtcMs{get;set;}
 public List<StudyContentEntry> ContentEntries{get;set;}
 public AppState(){Version=1;GoalMinutes=120;Plans=new List<StudyPlan>();Sessions=new List<StudySession>();LongTasks=new List<LongTask>();Active=null;ContentEntries=new List<StudyContentEntry>();}
}
public sealed class Store {
 /// <summary>
 /// 67108864 is 64 × 1024 × 1024, the largest JSON text accepted.
 /// </summary>
 private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=67108864,RecursionLimit=128};
 private static readonly DateTime Epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
 /// <summary>
 /// Capping timestamps one millisecond below DateTime's range keeps Epoch.AddMilliseconds in
 /// LegacySession from overflowing.
 /// </summary>
 private static readonly double MaxMs=(DateTime.MaxValue-Epoch).TotalMilliseconds-1;
 /// <summary>
 /// Finish discards a timer with less than 600 seconds (10 minutes), and AddManual also requires at
 /// least 10 minutes.
 /// </summary>
 public const double MinimumStudySeconds=600;
 public AppState State{get;private set;}
 public string LoadNotice{get;private set;}
 public string DataDirectory{get;private set;}
 public string DataFile{get;private set;}
 /// <summary>
 /// A paused timer still has a non-null Active; only the RunningSinceUtcMs value tells running from
 /// paused.
 /// </summary>
 public bool IsRunning{get{return State.Active!=null&&State.Active.RunningSinceUtcMs!=null;}}
 public static double NowMs(){return (DateTime.UtcNow-Epoch).TotalMilliseconds;}
 public static string Day(DateTime date){return date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);}
 /// <summary>
 /// The data directory is created if needed. A missing data file starts fresh state and saves it at
 /// once.
 /// </summary>
 public Store(string dataDirectory){
  DataDirectory=Path.GetFullPath(dataDirectory);DataFile=Path.Combine(DataDirectory,"study-data.json");LoadNotice="";
  Directory.CreateDirectory(DataDirectory);
  if(!File.Exists(DataFile)){State=new AppState();Save();return;}
  // Recovery order is the main file, then DataFile.bak, then the daily backups; a failing
  // candidate is skipped.
  try{State=Read(DataFile);}catch(Exception ex){
   string backup=DataFile+".bak";AppState restored=null;
   try{if(File.Exists(backup))restored=Read(backup);}catch{}
   // Daily names embed yyyy-MM-dd, so descending ordinal order tries the newest day first.
   if(restored==null){string daily=Path.Combine(DataDirectory,"backups");if(Directory.Exists(daily))foreach(var f in Directory.GetFiles(daily,"daily-*.json").OrderByDescending(x=>x)){try{restored=Read(f);break;}catch{}}}
   // When nothing can be restored the constructor throws, leaving the damaged file in place for
   // manual repair.
   if(restored==null)throw new InvalidDataException("学习数据损坏，且没有可用备份。原文件已保留，请先修复或另存原文件。"+ex.Message,ex);
   // The damaged file is copied under a millisecond-stamped name. The restored state is then
   // written to a .recovery file, copied over DataFile and removed, so DataFile is never left half
   // written.
   string damaged=Path.Combine(DataDirectory,"damaged-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".json");File.Copy(DataFile,damaged,false);State=restored;WriteNew(DataFile+".recovery",json.Serialize(State));File.Copy(DataFile+".recovery",DataFile,true);File.Delete(DataFile+".recovery");LoadNotice="已从本地备份恢复数据。损坏的原文件已保留："+Path.GetFileName(damaged);
  }
  // A timer loaded as running means the program stopped without pausing, so only time up to the
  // last checkpoint counts. For example, running since 10:00, last saved at 10:25, reopened at
  // 11:00: the segment 10:00–10:25 is appended and the timer stays paused.
  if(State.Active!=null&&State.Active.RunningSinceUtcMs!=null){
   AppendActiveSegment(State,State.Active,State.Active.RunningSinceUtcMs.Value,State.CheckpointUtcMs);
   State.Active.RunningSinceUtcMs=null;
   LoadNotice+=(LoadNotice.Length==0?"":"\n")+"已恢复上次计时并暂停，仅保留到上次自动保存的时间。";Save();
  }
 }
 /// <summary>
 /// Any exception from parsing or Validate propagates, and the constructor treats it as a damaged
 /// file.
 /// </summary>
 private AppState Read(string path){AppState s=json.Deserialize<AppState>(File.ReadAllText(path,Encoding.UTF8));Validate(s);return s;}
 private static bool Finite(double n){return !Double.IsNaN(n)&&!Double.IsInfinity(n);}
 private static void Require(bool ok,string message){if(!ok)throw new InvalidDataException(message);}
 private static bool Timestamp(double n){return Finite(n)&&n>=0&&n<MaxMs;}
 /// <summary>
 /// Rejects null and whitespace-only text; the length limit counts surrounding spaces as well.
 /// </summary>
 private static bool Text(string s,int max){return s!=null&&s.Trim().Length>0&&s.Length<=max;}
 /// <summary>
 /// Only exact yyyy-MM-dd dates with a year from 1970 to 9998 pass; any other input throws.
 /// </summary>
 private static DateTime ParseDay(string day){DateTime d;Require(DateTime.TryParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)&&d.Year>=1970&&d.Year<9999,"日期无效。");return d;}
 /// <summary>
 /// Returns total seconds while checking order. For example, [0,60000] and [60000,120000] give 120
 /// s, since touching segments are allowed; [0,60000] and [30000,90000] throw as overlapping.
 /// </summary>
 private static double SegmentTotal(List<TimeSegment> segments){
  Require(segments!=null,"计时片段缺失。");double last=0,total=0;
  foreach(var s in segments){Require(s!=null&&Timestamp(s.StartUtcMs)&&Timestamp(s.EndUtcMs)&&s.EndUtcMs>s.StartUtcMs&&s.StartUtcMs>=last,"计时片段无效或重叠。");last=s.EndUtcMs;total+=(s.EndUtcMs-s.StartUtcMs)/1000;}
  return total;
 }
 /// <summary>
 /// Checks shapes, ranges and duplicate ids within each list. It does not check that LongTaskId or
 /// PlanId references exist; RequireTask checks task links during edits.
 /// </summary>
 private static void Validate(AppState state){
  Require(state!=null&&state.Version==1&&state.Plans!=null&&state.Sessions!=null&&state.LongTasks!=null&&state.ContentEntries!=null,"数据类型或版本不受支持。");Require(state.GoalMinutes>=1&&state.GoalMinutes<=1440,"每日目标须为 1–1440 分钟。");Require(Timestamp(state.CheckpointUtcMs),"保存时间无效。");
  HashSet<string> taskIds=new HashSet<string>();foreach(var t in state.LongTasks){Require(t!=null&&Text(t.Id,256)&&taskIds.Add(t.Id)&&Text(t.Title,200)&&Text(t.Category,100)&&t.GoalMinutes>=1&&t.GoalMinutes<=525600,"长期任务无效或 ID 重复。");DateTime start=ParseDay(t.StartDate);Require(t.DueDate!=null,"长期任务截止日期无效。");if(t.DueDate.Length>0)Require(ParseDay(t.DueDate)>=start,"截止日期不能早于开始日期。");}
  HashSet<string> planIds=new HashSet<string>();foreach(var p in state.Plans){Require(p!=null&&Text(p.Id,256)&&planIds.Add(p.Id)&&Text(p.Title,200)&&Text(p.Category,100)&&p.TargetMinutes>=1&&p.TargetMinutes<=1440&&p.LongTaskId!=null&&p.LongTaskId.Length<=256,"计划无效或 ID 重复。");ParseDay(p.Date);}
  HashSet<string> sessionIds=new HashSet<string>();foreach(var s in state.Sessions){Require(s!=null&&Text(s.Id,256)&&sessionIds.Add(s.Id)&&Text(s.Title,200)&&Text(s.Category,100)&&s.PlanId!=null&&s.LongTaskId!=null&&s.LongTaskId.Length<=256,"记录无效或 ID 重复。");double total=SegmentTotal(s.Segments);Require(Finite(s.DurationSeconds)&&s.DurationSeconds>0&&Math.Abs(total-s.DurationSeconds)<0.02,"记录时长与片段不一致。");} 
  // The timer's Id must not equal a finished session's Id, and a running start must fall between
  // the last segment's end and the checkpoint.
  if(state.Active!=null){var a=state.Active;Require(Text(a.Id,256)&&!sessionIds.Contains(a.Id)&&a.PlanId!=null&&Text(a.Title,200)&&Text(a.Category,100)&&a.LongTaskId!=null&&a.LongTaskId.Length<=256,"当前计时无效。");SegmentTotal(a.Segments);if(a.RunningSinceUtcMs!=null)Require(Timestamp(a.RunningSinceUtcMs.Value)&&(a.Segments.Count==0||a.RunningSinceUtcMs.Value>=a.Segments[a.Segments.Count-1].EndUtcMs)&&state.CheckpointUtcMs>=a.RunningSinceUtcMs.Value,"当前计时起点无效。");}
  // Entries are checked on their own fields only; SessionId need not match any session or the
  // timer.
  HashSet<string> contentIds=new HashSet<string>();foreach(var e in state.ContentEntries){Require(e!=null&&Text(e.Id,256)&&contentIds.Add(e.Id)&&Text(e.SessionId,256)&&e.PlanId!=null&&e.PlanId.Length<=256&&e.LongTaskId!=null&&e.LongTaskId.Length<=256&&Text(e.Title,200)&&Text(e.Category,100),"学习内容记录无效或 ID 重复。");Require(e.Content!=null&&e.Content.Length<=10000,"学习内容最多 10000 个字符。");Require(Timestamp(e.StartUtcMs)&&Timestamp(e.EndUtcMs)&&e.EndUtcMs>e.StartUtcMs,"学习内容对应的计时范围无效。");}
 }
 /// <summary>
 /// Writes UTF-8 without a byte order mark, truncating any existing file. Flush(true) pushes the
 /// bytes to disk before the caller renames the file into place.
 /// </summary>
 private static void WriteNew(string path,string content){byte[] bytes=new UTF8Encoding(false).GetBytes(content);using(FileStream fs=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None)){fs.Write(bytes,0,bytes.Length);fs.Flush(true);}}
 public void Save(){
  // The checkpoint is stamped before validating and serializing, so the saved file records its own
  // save time.
  State.CheckpointUtcMs=NowMs();Validate(State);string content=json.Serialize(State);string tmp=DataFile+".tmp";WriteNew(tmp,content);
  // The daily backup is written only by the first Save of each local day, so it keeps that day's
  // first saved state.
  string daily=Path.Combine(DataDirectory,"backups");Directory.CreateDirectory(daily);string dayFile=Path.Combine(daily,"daily-"+Day(DateTime.Now)+".json");if(!File.Exists(dayFile)){WriteNew(dayFile+".tmp",content);File.Move(dayFile+".tmp",dayFile);}
  // File.Replace swaps the temporary file in and keeps the previous file as .bak; with no existing
  // file it is simply moved.
  if(File.Exists(DataFile))File.Replace(tmp,DataFile,DataFile+".bak",true);else File.Move(tmp,DataFile);
 }
 /// <summary>
 /// Every public edit runs here, so a failure in the mutation or in Save leaves State as it was
 /// before the call.
 /// </summary>
 private void Change(Action mutation){
  string original=json.Serialize(State);
  // Restoring from the serialized copy also undoes the checkpoint Save set before it failed.
  // Callers holding objects from the old State keep stale references.
  try{mutation();Save();}catch{State=json.Deserialize<AppState>(original);throw;}
 }
 /// <summary>
 /// An empty or null id means no task link and always passes.
 /// </summary>
 private void RequireTask(string taskId){Require(String.IsNullOrEmpty(taskId)||State.LongTasks.Any(t=>t.Id==taskId),"找不到关联的长期任务。");}
 /// <summary>
 /// After confirming the task exists, the plan or timer day must not precede the task's StartDate.
 /// </summary>
 private void RequireTaskDate(string day,string taskId){RequireTask(taskId);if(String.IsNullOrEmpty(taskId))return;var task=State.LongTasks.First(t=>t.Id==taskId);Require(ParseDay(day)>=ParseDay(task.StartDate),"每日计划或计时日期不能早于长期任务开始日期。");}
 /// <summary>
 /// Title and category checks happen in Save's Validate, so bad input throws and nothing is kept.
 /// The returned object is the instance stored in State.
 /// </summary>
 public LongTask AddLongTask(string title,string category,string startDate,string dueDate,int goalMinutes){LongTask task=new LongTask{Id=Guid.NewGuid().ToString("N"),Title=(title??"").Trim(),Category=(category??"").Trim(),StartDate=startDate,DueDate=dueDate??"",GoalMinutes=goalMinutes};Change(()=>State.LongTasks.Add(task));return task;}
 /// <summary>
 /// Moving StartDate later is refused when a linked plan falls before it. It is also refused when
 /// the task's running or paused timer would start in the future. A free timer on this task takes
 /// the new title and category.
 /// </summary>
 public void UpdateLongTask(string id,string title,string category,string startDate,string dueDate,int goalMinutes){Change(()=>{var t=State.LongTasks.FirstOrDefault(p=>p.Id==id);Require(t!=null,"找不到该长期任务。");DateTime newStart=ParseDay(startDate);Require(!State.Plans.Any(p=>p.LongTaskId==id&&ParseDay(p.Date)<newStart),"开始日期晚于已关联的每日计划，请先调整这些每日计划。");Require(State.Active==null||State.Active.LongTaskId!=id||newStart<=DateTime.Today,"这项任务仍有当前计时，开始日期不能改到未来；请先结束计时。");t.Title=(title??"").Trim();t.Category=(category??"").Trim();t.StartDate=startDate;t.DueDate=dueDate??"";t.GoalMinutes=goalMinutes;if(State.Active!=null&&State.Active.LongTaskId==id&&String.IsNullOrEmpty(State.Active.PlanId)){State.Active.Title=t.Title;State.Active.Category=t.Category;}});}
 public void SetLongTaskDone(string id,bool done){Change(()=>{var t=State.LongTasks.FirstOrDefault(p=>p.Id==id);Require(t!=null,"找不到该长期任务。");t.Done=done;});}
 /// <summary>
 /// Plans linked to the task are unlinked rather than deleted; sessions and content entries keep
 /// the old id.
 /// </summary>
 public void DeleteLongTask(string id){Change(()=>{Require(State.LongTasks.Any(t=>t.Id==id),"找不到该长期任务。");Require(State.Active==null||State.Active.LongTaskId!=id,"请先结束这项长期任务的计时。");State.LongTasks.RemoveAll(t=>t.Id==id);foreach(var p in State.Plans.Where(p=>p.LongTaskId==id))p.LongTaskId="";});}
 /// <summary>
 /// The date is checked against the linked task inside Change, so a failure rolls back before the
 /// plan is added.
 /// </summary>
 public StudyPlan AddPlan(string day,string title,string category,int minutes,string longTaskId=""){
  StudyPlan plan=new StudyPlan{Id=Guid.NewGuid().ToString("N"),Date=day,Title=(title??"").Trim(),Category=(category??"").Trim(),TargetMinutes=minutes,LongTaskId=longTaskId??""};Change(()=>{RequireTaskDate(plan.Date,plan.LongTaskId);State.Plans.Add(plan);});return plan;
 }
 /// <summary>
 /// A null longTaskId keeps the current link but rechecks its date; an empty string removes the
 /// link. The active timer's link cannot change underneath it. A timer on this plan takes the new
 /// title and category.
 /// </summary>
 public void UpdatePlan(string id,string title,string category,int minutes,string longTaskId=null){
  Change(()=>{var p=State.Plans.FirstOrDefault(x=>x.Id==id);Require(p!=null,"找不到该计划。");if(longTaskId!=null){RequireTaskDate(p.Date,longTaskId);Require(State.Active==null||State.Active.PlanId!=id||State.Active.LongTaskId==longTaskId,"请先结束当前计时，再更换长期任务关联。");p.LongTaskId=longTaskId;}else RequireTaskDate(p.Date,p.LongTaskId);p.Title=(title??"").Trim();p.Category=(category??"").Trim();p.TargetMinutes=minutes;if(State.Active!=null&&State.Active.PlanId==id){State.Active.Title=p.Title;State.Active.Category=p.Category;}});
 }
 public void SetPlanDone(string id,bool done){Change(()=>{var p=State.Plans.FirstOrDefault(x=>x.Id==id);Require(p!=null,"找不到该计划。");p.Done=done;});}
 /// <summary>
 /// The 1–1440 range is enforced by Validate during Save.
 /// </summary>
 public void SetGoal(int minutes){Change(()=>State.GoalMinutes=minutes);}
 /// <summary>
 /// Adds a finished record for past time only, with no plan and a fixed category. Spans overlap
 /// only when each starts before the other ends. For example, 9:00 plus 30 minutes gives until =
 /// 9:30, and an existing 9:30–10:00 segment does not clash.
 /// </summary>
 public StudySession AddManual(string title,DateTime start,int minutes){
  StudySession record=null;Change(()=>{Require(minutes>=10&&minutes<=1440,"补记时长须为 10–1440 分钟。");double from=Ms(start),until=from+minutes*60000.0;double now=NowMs();Require(Timestamp(from)&&Timestamp(until)&&until<=now,"补记时段不能在未来。");Func<TimeSegment,bool> overlaps=seg=>seg.StartUtcMs<until&&seg.EndUtcMs>from;Require(!State.Sessions.Any(s=>s.Segments.Any(overlaps)),"补记时段与已有学习记录重叠。");if(State.Active!=null){Require(!State.Active.Segments.Any(overlaps),"补记时段与当前计时重叠。");Require(!IsRunning||!overlaps(new TimeSegment(State.Active.RunningSinceUtcMs.Value,now)),"补记时段与当前计时重叠。");}record=new StudySession{Id=Guid.NewGuid().ToString("N"),PlanId="",Title=(title??"").Trim(),Category="手动补记",DurationSeconds=minutes*60,Segments=new List<TimeSegment>{new TimeSegment(from,until)}};State.Sessions.Add(record);});return record;
 }
 /// <summary>
 /// An unknown id removes nothing but still saves.
 /// </summary>
 public void DeletePlan(string id){
  Change(()=>{Require(State.Active==null||State.Active.PlanId!=id,"请先结束这项计划的计时。");State.Plans.RemoveAll(p=>p.Id==id);});
 }
 /// <summary>
 /// An empty planId starts a timer with no plan. Otherwise the timer copies the plan's LongTaskId,
 /// and today must not precede that task's start.
 /// </summary>
 public void Begin(string planId,string title,string category){
  Change(()=>{Require(State.Active==null,"请先结束当前计时。");Require(String.IsNullOrEmpty(planId)||State.Plans.Any(p=>p.Id==planId),"找不到该计划。");var plan=State.Plans.FirstOrDefault(p=>p.Id==planId);if(plan!=null)RequireTaskDate(Day(DateTime.Today),plan.LongTaskId);State.Active=new ActiveTimer{Id=Guid.NewGuid().ToString("N"),PlanId=planId??"",LongTaskId=plan==null?"":plan.LongTaskId,Title=(title??"").Trim(),Category=(category??"").Trim(),RunningSinceUtcMs=NowMs()};});
 }
 /// <summary>
 /// Uses the task's own title and category, with no plan. The timer cannot start before the task's
 /// StartDate.
 /// </summary>
 public void BeginLongTask(string taskId){
  Change(()=>{Require(State.Active==null,"请先结束当前计时。");var task=State.LongTasks.FirstOrDefault(t=>t.Id==taskId);Require(task!=null,"找不到该长期任务。");Require(ParseDay(task.StartDate)<=DateTime.Today,"这项长期任务尚未到开始日期。");State.Active=new ActiveTimer{Id=Guid.NewGuid().ToString("N"),LongTaskId=task.Id,Title=task.Title,Category=task.Category,RunningSinceUtcMs=NowMs()};});
 }
 /// <summary>
 /// Zero-length or reversed spans are dropped, so a pause right after a resume adds nothing.
 /// </summary>
 private static void AppendSegment(List<TimeSegment> segments,double start,double end){if(end>start)segments.Add(new TimeSegment(start,end));}
 /// <summary>
 /// Formatting with "R" gives the same text for the same double each time. The hash therefore
 /// yields one id per timer and start, which lets crash recovery and import find an existing entry.
 /// </summary>
 private static string ContentId(string sessionId,double start){using(SHA256 sha=SHA256.Create())return "content-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sessionId+":"+start.ToString("R",CultureInfo.InvariantCulture)))).Replace("-","");}
 private static void AppendActiveSegment(AppState state,ActiveTimer active,double start,double end){
  // An empty span adds neither a segment nor a content entry.
  if(end<=start)return;AppendSegment(active.Segments,start,end);string id=ContentId(active.Id,start);
  // A new entry copies the timer's links and labels. If an entry for this start already exists,
  // only its end moves later.
  var entry=state.ContentEntries.FirstOrDefault(e=>e.Id==id);if(entry==null)state.ContentEntries.Add(new StudyContentEntry{Id=id,SessionId=active.Id,PlanId=active.PlanId,LongTaskId=active.LongTaskId,Title=active.Title,Category=active.Category,StartUtcMs=start,EndUtcMs=end});else entry.EndUtcMs=Math.Max(entry.EndUtcMs,end);}
 /// <summary>
 /// The 10000-character limit is checked before trimming.
 /// </summary>
 public void SetStudyContent(string entryId,string content){
  Change(()=>{var entry=State.ContentEntries.FirstOrDefault(e=>e.Id==entryId);Require(entry!=null,"找不到该次学习内容。");Require(content!=null&&content.Length<=10000,"学习内容最多 10000 个字符。");entry.Content=content.Trim();});
 }
 /// <summary>
 /// Returns the entry that ends last, breaking ties by later start, or null when the timer has no
 /// entries.
 /// </summary>
 public StudyContentEntry FindLatestContent(string sessionId){return State.ContentEntries.Where(e=>e.SessionId==sessionId).OrderByDescending(e=>e.EndUtcMs).ThenByDescending(e=>e.StartUtcMs).FirstOrDefault();}
 public void TogglePause(){
  Change(()=>{
   Require(State.Active!=null,"没有正在进行的计时。");
   // Resuming opens a new span at the current time; the paused gap is never credited.
   if(IsRunning)PauseInternal();else State.Active.RunningSinceUtcMs=NowMs();
  });
 }
 /// <summary>
 /// Closes the open span at the current time and records its content entry; does nothing when
 /// already paused.
 /// </summary>
 private void PauseInternal(){
  if(!IsRunning)return;
  AppendActiveSegment(State,State.Active,State.Active.RunningSinceUtcMs.Value,NowMs());State.Active.RunningSinceUtcMs=null;
 }
 /// <summary>
 /// A paused or missing timer causes no save.
 /// </summary>
 public void Pause(){if(IsRunning)Change(PauseInternal);}
 /// <summary>
 /// Changes State without saving and without rollback; the change is written only when the next
 /// Save runs.
 /// </summary>
 public void PauseInMemory(){PauseInternal();}
 /// <summary>
 /// Returns null when no timer exists or the total is below the minimum. In both cases the timer is
 /// cleared.
 /// </summary>
 public StudySession Finish(){
  StudySession record=null;Change(()=>{
   if(State.Active==null)return;PauseInternal();var active=State.Active;double total=SegmentTotal(active.Segments);
   // The record takes the timer's Segments list itself; Active is cleared right after, so only the
   // record refers to it. A timer below the minimum also loses its content entries and any session
   // sharing its id.
   if(total>=MinimumStudySeconds){record=new StudySession{Id=active.Id,PlanId=active.PlanId,LongTaskId=active.LongTaskId,Title=active.Title,Category=active.Category,Segments=active.Segments,DurationSeconds=total};State.Sessions.Add(record);}
   else{State.Sessions.RemoveAll(s=>s.Id==active.Id);State.ContentEntries.RemoveAll(e=>e.SessionId==active.Id);}State.Active=null;
  });return record;
 }
 /// <summary>
 /// For example, 300 s of completed segments plus a span running for 60000 ms gives 360. A running
 /// start later than now counts as zero.
 /// </summary>
 public double ActiveSeconds(double now){if(State.Active==null)return 0;return SegmentTotal(State.Active.Segments)+(IsRunning?Math.Max(0,now-State.Active.RunningSinceUtcMs.Value)/1000:0);}
 /// <summary>
 /// Throws for a blank id. Includes the timer's time whether it was started from a plan or from the
 /// task directly.
 /// </summary>
 public double LongTaskSeconds(string taskId,bool includeActive=true){Require(Text(taskId,256),"长期任务 ID 无效。");double s=State.Sessions.Where(x=>x.LongTaskId==taskId).Sum(x=>x.DurationSeconds);if(includeActive&&State.Active!=null&&State.Active.LongTaskId==taskId)s+=ActiveSeconds(NowMs());return s;}
 /// <summary>
 /// DateTime values of Unspecified kind are treated as local time by ToUniversalTime.
 /// </summary>
 private static double Ms(DateTime local){return (local.ToUniversalTime()-Epoch).TotalMilliseconds;}
 /// <summary>
 /// Clips each segment to the window. For example, 23:30–00:30 against a day ending at midnight
 /// adds 1800 s.
 /// </summary>
 private static double Overlap(List<TimeSegment> segments,double start,double end){return segments.Sum(s=>Math.Max(0,Math.Min(s.EndUtcMs,end)-Math.Max(s.StartUtcMs,start))/1000);}
 /// <summary>
 /// The window is the local calendar day converted to UTC. A null planId counts every session; an
 /// empty string counts only sessions with no plan.
 /// </summary>
 public double SecondsOn(string day,string planId=null,bool includeActive=true){DateTime date=ParseDay(day);double start=Ms(date),end=Ms(date.AddDays(1));double total=State.Sessions.Where(s=>planId==null||s.PlanId==planId).Sum(s=>Overlap(s.Segments,start,end));
  // The open span is clipped to the window and to the current time.
  if(includeActive&&State.Active!=null&&(planId==null||State.Active.PlanId==planId)){total+=Overlap(State.Active.Segments,start,end);if(IsRunning)total+=Math.Max(0,Math.Min(NowMs(),end)-Math.Max(State.Active.RunningSinceUtcMs.Value,start))/1000;}
  return total;
 }
 /// <summary>
 /// Refuses to overwrite the live data file. The deep copy lets the checkpoint be stamped without
 /// touching State. A random temporary name avoids clashes, and the replace keeps no backup of the
 /// old export.
 /// </summary>
 public void Export(string path){string full=Path.GetFullPath(path);Require(!String.Equals(full,DataFile,StringComparison.OrdinalIgnoreCase),"请选择数据文件以外的备份位置。");var copy=json.Deserialize<AppState>(json.Serialize(State));copy.CheckpointUtcMs=NowMs();Validate(copy);string tmp=full+".tmp-"+Guid.NewGuid().ToString("N");WriteNew(tmp,json.Serialize(copy));if(File.Exists(full))File.Replace(tmp,full,null,true);else File.Move(tmp,full);}
 /// <summary>
 /// Drops the local timer so a snapshot never carries a running or paused timer.
 /// </summary>
 public string SharedSnapshot(){
  var copy=json.Deserialize<AppState>(json.Serialize(State));copy.Active=null;copy.CheckpointUtcMs=NowMs();Validate(copy);return json.Serialize(copy);
 }
 /// <summary>
 /// Replaces all shared data but keeps the local timer. Any incoming session with the timer's id is
 /// dropped, because Validate rejects a timer whose id is already a session.
 /// </summary>
 public void ApplySharedSnapshot(string raw){
  var incoming=json.Deserialize<AppState>(raw);Require(incoming!=null&&incoming.Active==null,"云端不能接管本机正在进行的计时。");Validate(incoming);Change(()=>{var active=State.Active;State.GoalMinutes=incoming.GoalMinutes;State.Plans=incoming.Plans;State.LongTasks=incoming.LongTasks;State.ContentEntries=incoming.ContentEntries;State.Sessions=incoming.Sessions.Where(s=>active==null||s.Id!=active.Id).ToList();State.Active=active;});
 }
 /// <summary>
 /// True only when incoming grows existing. For example, existing [0,10],[20,30] at 20 s and
 /// incoming [0,10],[20,40],[50,60] at 40 s: every earlier segment matches, and the last one shares
 /// its start with a later end.
 /// </summary>
 private static bool IsSessionExtension(StudySession existing,StudySession incoming){
  if(existing.PlanId!=incoming.PlanId||existing.LongTaskId!=incoming.LongTaskId||incoming.Segments.Count<existing.Segments.Count||incoming.DurationSeconds<=existing.DurationSeconds)return false;
  for(int i=0;i<existing.Segments.Count;i++){var old=existing.Segments[i];var next=incoming.Segments[i];if(old.StartUtcMs!=next.StartUtcMs)return false;if(i<existing.Segments.Count-1&&old.EndUtcMs!=next.EndUtcMs)return false;if(i==existing.Segments.Count-1&&next.EndUtcMs<old.EndUtcMs)return false;}
  return true;
 }
 /// <summary>
 /// Accepts the current format, recognized by Version and Sessions keys, or the legacy format
 /// marked by app and version fields. Returns how many items were added or extended.
 /// </summary>
 public int Import(string path){
  string raw=File.ReadAllText(path,Encoding.UTF8);var document=json.DeserializeObject(raw) as Dictionary<string,object>;Require(document!=null,"备份不是有效的 JSON 对象。");AppState incoming;
  // An imported timer becomes a session credited up to its checkpoint. It is kept whenever its
  // total is above zero, even below MinimumStudySeconds.
  if(document.ContainsKey("Version")&&document.ContainsKey("Sessions")){incoming=json.Deserialize<AppState>(raw);Validate(incoming);if(incoming.Active!=null){ActiveTimer pending=incoming.Active;if(pending.RunningSinceUtcMs!=null)AppendActiveSegment(incoming,pending,pending.RunningSinceUtcMs.Value,incoming.CheckpointUtcMs);double total=SegmentTotal(pending.Segments);if(total>0)incoming.Sessions.Add(new StudySession{Id=pending.Id,PlanId=pending.PlanId,LongTaskId=pending.LongTaskId,Title=pending.Title,Category=pending.Category,Segments=pending.Segments,DurationSeconds=total});incoming.Active=null;}}
  else{Require(Str(document,"app")=="study-timer"&&Number(document,"version")==1,"不支持此备份格式。");incoming=ImportLegacy(document);}Validate(incoming);
  // The raw file is archived under a unique name before merging, so it survives even if the merge
  // fails.
  string imports=Path.Combine(DataDirectory,"imports");Directory.CreateDirectory(imports);WriteNew(Path.Combine(imports,"import-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".json"),raw);
  // Tasks and plans are added only when their id is new; existing local ones are never
  // overwritten.
  int added=0;Change(()=>{
   var taskIds=new HashSet<string>(State.LongTasks.Select(t=>t.Id));var planIds=new HashSet<string>(State.Plans.Select(p=>p.Id));var byId=State.Sessions.ToDictionary(s=>s.Id);
   foreach(var t in incoming.LongTasks)if(taskIds.Add(t.Id)){State.LongTasks.Add(t);added++;}
   foreach(var p in incoming.Plans)if(planIds.Add(p.Id)){State.Plans.Add(p);added++;}
   // Sessions with the local timer's id are skipped. A known id is updated only when
   // IsSessionExtension holds, and then the segments are copied.
   foreach(var session in incoming.Sessions){if(State.Active!=null&&State.Active.Id==session.Id)continue;StudySession existing;if(!byId.TryGetValue(session.Id,out existing)){State.Sessions.Add(session);byId.Add(session.Id,session);added++;}else if(IsSessionExtension(existing,session)){existing.Segments=session.Segments.Select(s=>new TimeSegment(s.StartUtcMs,s.EndUtcMs)).ToList();existing.DurationSeconds=session.DurationSeconds;added++;}}
   var contentById=State.ContentEntries.ToDictionary(e=>e.Id);
   // For a matching id with the same session and start, the end can only move later, and text
   // fills an empty note without replacing existing text.
   foreach(var entry in incoming.ContentEntries){StudyContentEntry existing;if(!contentById.TryGetValue(entry.Id,out existing)){State.ContentEntries.Add(entry);contentById.Add(entry.Id,entry);added++;}else if(existing.SessionId==entry.SessionId&&existing.StartUtcMs==entry.StartUtcMs){bool changed=false;if(entry.EndUtcMs>existing.EndUtcMs){existing.EndUtcMs=entry.EndUtcMs;changed=true;}if(String.IsNullOrWhiteSpace(existing.Content)&&!String.IsNullOrWhiteSpace(entry.Content)){existing.Content=entry.Content;changed=true;}if(changed)added++;}}
  });return added;
 }
 /// <summary>
 /// Returns an empty string for a missing key or a null value.
 /// </summary>
 private static string Str(Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||v==null)return "";return Convert.ToString(v,CultureInfo.InvariantCulture);}
 /// <summary>
 /// Any value whose invariant text parses as a double is accepted; otherwise it throws naming the
 /// key.
 /// </summary>
 private static double Number(Dictionary<string,object> d,string key){object v;double n=0;Require(d.TryGetValue(key,out v)&&v!=null&&Double.TryParse(Convert.ToString(v,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out n),"备份缺少有效数字："+key);return n;}
 /// <summary>
 /// A missing optional key gives an empty list. A missing required key leaves v null, which fails
 /// the check.
 /// </summary>
 private static List<Dictionary<string,object>> Rows(Dictionary<string,object> d,string key,bool optional){object v;if(!d.TryGetValue(key,out v)){if(optional)return new List<Dictionary<string,object>>();}Require(v is System.Collections.IEnumerable&&!(v is string),"备份列表无效："+key);var result=new List<Dictionary<string,object>>();foreach(object item in (System.Collections.IEnumerable)v){Require(item is Dictionary<string,object>,"备份列表项目无效。");result.Add((Dictionary<string,object>)item);}return result;}
 /// <summary>
 /// Builds fresh state from the legacy format: a category id-to-name map, the sessions list, an
 /// optional pendingSession and an optional activeTimer.
 /// </summary>
 private AppState ImportLegacy(Dictionary<string,object> document){
  AppState s=new AppState{CheckpointUtcMs=NowMs()};var categories=new Dictionary<string,string>();foreach(var c in Rows(document,"categories",true))categories[Str(c,"id")]=Str(c,"name");
  List<Dictionary<string,object>> sessions=Rows(document,"sessions",false);object pending;if(document.TryGetValue("pendingSession",out pending)&&pending is Dictionary<string,object>)sessions.Add((Dictionary<string,object>)pending);
  foreach(var row in sessions)s.Sessions.Add(LegacySession(row,categories));
  // For example, startTs 1000, elapsedMs 60000, runningSince 100000 and an exportedAt of 160000 ms
  // give elapsed 120000, end 160000 and durationSec 120, with segment [100000,160000] appended.
  // The dictionary is copied before it is edited. A paused timer's end is raised to its last
  // segment's end.
  object activeObject;if(document.TryGetValue("activeTimer",out activeObject)&&activeObject is Dictionary<string,object>){var active=new Dictionary<string,object>((Dictionary<string,object>)activeObject);double start=Number(active,"startTs"),elapsed=Number(active,"elapsedMs"),end=start+elapsed;object runningObj;if(active.TryGetValue("runningSince",out runningObj)&&runningObj!=null){double running=Convert.ToDouble(runningObj,CultureInfo.InvariantCulture);DateTime checkpoint;Require(DateTime.TryParse(Str(document,"exportedAt"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out checkpoint),"备份导出时间无效。");double exportedAt=(checkpoint.ToUniversalTime()-Epoch).TotalMilliseconds;if(exportedAt>running)elapsed+=exportedAt-running;end=Math.Max(running,exportedAt);object rawSegments;if(active.TryGetValue("segments",out rawSegments)){var list=new List<object>();foreach(var x in (System.Collections.IEnumerable)rawSegments)list.Add(x);if(exportedAt>running)list.Add(new object[]{running,exportedAt});active["segments"]=list.ToArray();}}else{object rawSegments;if(active.TryGetValue("segments",out rawSegments))foreach(object pair in (System.Collections.IEnumerable)rawSegments){object[] arr=((System.Collections.IEnumerable)pair).Cast<object>().ToArray();if(arr.Length==2)end=Math.Max(end,Convert.ToDouble(arr[1],CultureInfo.InvariantCulture));}}if(elapsed>0){active["endTs"]=end;active["durationSec"]=elapsed/1000.0;s.Sessions.Add(LegacySession(active,categories));}}
  return s;
 }
 private static StudySession LegacySession(Dictionary<string,object> row,Dictionary<string,string> categories){
  // The duration may be shorter than the wall-clock span because of pauses, but no longer than the
  // span plus 0.02 s.
  double start=Number(row,"startTs"),end=Number(row,"endTs"),duration=Number(row,"durationSec");Require(Timestamp(start)&&Timestamp(end)&&end>start&&Finite(duration)&&duration>0&&duration<=(end-start)/1000+0.02,"旧版学习记录时长无效。");
  // The category comes from categoryName, then from the categories map by categoryId, then falls
  // back to a default.
  string category=Str(row,"categoryName");string cid=Str(row,"categoryId");if(category.Length==0&&categories.TryGetValue(cid,out cid))category=categories[Str(row,"categoryId")];if(category.Length==0)category="学习";
  // A blank topic uses the category as the title. The id is taken as given, and a later Validate
  // rejects a blank one.
  string topic=Str(row,"topic");if(topic.Trim().Length==0)topic=category;var session=new StudySession{Id=Str(row,"id"),Title=topic,Category=category,DurationSeconds=duration};
  object rawSegments;
  if(row.TryGetValue("segments",out rawSegments)){
   // Every explicit segment must be a two-element list lying within [startTs, endTs].
   Require(rawSegments is System.Collections.IEnumerable&&!(rawSegments is string),"旧版计时片段无效。");foreach(object item in (System.Collections.IEnumerable)rawSegments){Require(item is System.Collections.IEnumerable&&!(item is string),"旧版计时片段无效。");object[] pair=((System.Collections.IEnumerable)item).Cast<object>().ToArray();Require(pair.Length==2,"旧版计时片段无效。");double a=Convert.ToDouble(pair[0],CultureInfo.InvariantCulture),b=Convert.ToDouble(pair[1],CultureInfo.InvariantCulture);Require(a>=start&&b<=end,"旧版计时片段超出记录时间。");session.Segments.Add(new TimeSegment(a,b));}
  }else{
   // Without segments, the span is split at local midnights and each piece is scaled by ratio =
   // duration/span. For example, 23:00 to 01:00 with 3600 s gives ratio 0.5 and pieces 23:00–23:30
   // and 00:00–00:30.
   double pos=start;double ratio=duration*1000/(end-start);while(pos<end){DateTime local=Epoch.AddMilliseconds(pos).ToLocalTime();double nextDay=Ms(local.Date.AddDays(1));double next=Math.Min(end,nextDay);Require(next>pos,"旧版记录的日期边界无效。");session.Segments.Add(new TimeSegment(pos,pos+(next-pos)*ratio));pos=next;}
  }
  return session;
 }
}
}
