/*
 * Builds the single WPF window and tray icon that drive a Store, and turns each button click into
 * one Store call followed by a full redraw. Every Act action reads the text boxes only when it is
 * clicked and runs through Minutes, When or Picked first, so bad input throws InvalidDataException
 * before the store is touched. Lists are refilled from store.State on every Refresh, and their
 * selection handlers copy the picked item back into the edit boxes. A one-second DispatcherTimer
 * keeps the clock text current. Closing the window only hides it; leaving goes through Quit, which
 * pauses the timer before shutting down.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Forms=System.Windows.Forms;
namespace StudyTime {
/// <summary>
/// Holds no data of its own beyond widgets: every list and figure is rebuilt from store.State, and
/// lastSessionId is the only value kept between actions.
/// </summary>
public sealed class Shell {
 private readonly Store store;
 private readonly Forms.NotifyIcon tray;
 private readonly TextBlock today=new TextBlock(),status=new TextBlock{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6,0,6,0)};
 private readonly TextBox goal=Box(60),title=Box(160),category=Box(100),content=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,Height=90,Margin=new Thickness(2)};
 private readonly TextBox planTitle=Box(160),planCategory=Box(100),planMinutes=Box(50);
 /// <summary>
 /// The start date box is prefilled with today's day string, so a new long task starts today unless
 /// it is edited.
 /// </summary>
 private readonly TextBox taskTitle=Box(160),taskCategory=Box(100),taskStart=Box(90,Store.Day(DateTime.Today)),taskDue=Box(90),taskMinutes=Box(60);
 private readonly TextBox manualTitle=Box(160),manualStart=Box(120),manualMinutes=Box(50);
 private readonly DatePicker day=new DatePicker{SelectedDate=DateTime.Today,Margin=new Thickness(2)};
 private readonly ListBox plans=Chooser<ListBox>(),tasks=Chooser<ListBox>();
 private readonly ComboBox planTask=Chooser<ComboBox>();
 private readonly Button pause,finish;
 /// <summary>
 /// Set only when Finish saves a record; SaveContent falls back to it once no timer is active, so
 /// content can still be attached to the session that just ended.
 /// </summary>
 private string lastSessionId;
 public Window Main{get;private set;}
 public Shell(Store store){
  // pause and finish are built before the window because Refresh switches their IsEnabled, and the
  // constructor calls Refresh at its end.
  this.store=store;pause=Act("暂停/继续",store.TogglePause);finish=Act("结束",Finish);
  Main=new Window{Title="学习时光",Width=900,Height=860,Content=new ScrollViewer{Content=Stack(Orientation.Vertical,
   Group("今日",today,Row(Label("每日目标（分钟）"),goal,Act("设置目标",()=>store.SetGoal(Minutes(goal))))),
   Group("计时",Row(Label("标题"),title,Label("类别"),category,Act("开始计时",()=>store.Begin("",title.Text,category.Text))),Row(status,pause,finish)),
   Group("学习内容",content,Row(Act("保存学习内容",SaveContent))),
   Group("每日计划",Row(Label("日期"),day),plans,Row(Label("标题"),planTitle,Label("类别"),planCategory,Label("目标分钟"),planMinutes,Label("长期任务"),planTask),
    Row(Act("添加计划",()=>store.AddPlan(PlanDay,planTitle.Text,planCategory.Text,Minutes(planMinutes),PlanTaskId)),Act("保存修改",()=>store.UpdatePlan(Picked(plans),planTitle.Text,planCategory.Text,Minutes(planMinutes),PlanTaskId)),
     Act("完成",()=>{var p=Plan();store.SetPlanDone(p.Id,!p.Done);}),Act("删除",()=>store.DeletePlan(Picked(plans))),Act("开始计时",()=>{var p=Plan();store.Begin(p.Id,p.Title,p.Category);}))),
   Group("长期任务",tasks,Row(Label("标题"),taskTitle,Label("类别"),taskCategory,Label("开始日期"),taskStart,Label("截止日期（可空）"),taskDue,Label("目标分钟"),taskMinutes),
    Row(Act("添加任务",()=>store.AddLongTask(taskTitle.Text,taskCategory.Text,taskStart.Text,taskDue.Text,Minutes(taskMinutes))),Act("保存修改",()=>store.UpdateLongTask(Picked(tasks),taskTitle.Text,taskCategory.Text,taskStart.Text,taskDue.Text,Minutes(taskMinutes))),
     Act("完成",()=>{var t=Task();store.SetLongTaskDone(t.Id,!t.Done);}),Act("删除",()=>store.DeleteLongTask(Picked(tasks))),Act("开始计时",()=>store.BeginLongTask(Picked(tasks))))),
   Group("补记",Row(Label("标题"),manualTitle,Label("开始（yyyy-MM-dd HH:mm）"),manualStart,Label("分钟"),manualMinutes,Act("补记",()=>store.AddManual(manualTitle.Text,When(manualStart),Minutes(manualMinutes))))),
   // The cloud is a file in a folder that the user's cloud service syncs.
   Group("备份与云端",Row(Act("导出备份",()=>Pick(new SaveFileDialog{FileName="学习时光备份-"+DateTime.Now.ToString("yyyyMMdd")+".json"},store.Export)),Act("导入备份",()=>Pick(new OpenFileDialog(),p=>MessageBox.Show(Main,"已导入 "+store.Import(p)+" 项。","学习时光"))),
    Act("上传到云端",()=>Pick(new SaveFileDialog{FileName="学习时光-云端.json"},p=>File.WriteAllText(p,store.SharedSnapshot()))),Act("从云端同步",()=>Pick(new OpenFileDialog(),p=>store.ApplySharedSnapshot(File.ReadAllText(p,Encoding.UTF8)))))))}};
  // Changing the date refills the plan list, which shows only that day's plans.
  day.SelectedDateChanged+=delegate{Refresh();};
  // SelectedValue is null when the list is emptied or nothing is selected, so no plan matches and
  // the edit boxes keep their text rather than being cleared.
  plans.SelectionChanged+=delegate{var p=store.State.Plans.FirstOrDefault(x=>x.Id==(string)plans.SelectedValue);if(p==null)return;planTitle.Text=p.Title;planCategory.Text=p.Category;planMinutes.Text=p.TargetMinutes.ToString();planTask.SelectedValue=p.LongTaskId;};
  // Same as for plans: a null or unknown id leaves the task edit boxes as they are.
  tasks.SelectionChanged+=delegate{var t=store.State.LongTasks.FirstOrDefault(x=>x.Id==(string)tasks.SelectedValue);if(t==null)return;taskTitle.Text=t.Title;taskCategory.Text=t.Category;taskStart.Text=t.StartDate;taskDue.Text=t.DueDate;taskMinutes.Text=t.GoalMinutes.ToString();};
  // Waits for the first render so the notice appears over a visible window; an empty notice shows
  // nothing.
  Main.ContentRendered+=delegate{if(store.LoadNotice.Length>0)MessageBox.Show(Main,store.LoadNotice,"学习时光");};
  // Closing only hides the window while the tray icon stands; 退出 removes the icon before the
  // shutdown, so the shutdown really closes it.
  Main.Closing+=(s,e)=>{if(tray.Visible){e.Cancel=true;Main.Hide();}};
  var menu=new Forms.ContextMenuStrip();menu.Items.Add("打开",null,delegate{Open();});
  // WinForms would show its own dialog for an exception thrown in its handler; through the
  // dispatcher it reaches Program.cs's handler.
  menu.Items.Add("退出",null,delegate{Main.Dispatcher.BeginInvoke((Action)Quit);});
  // The tray icon is created after the Closing handler is attached, but that handler reads tray
  // only when a close happens, by which time it is set.
  tray=new Forms.NotifyIcon{Icon=System.Drawing.SystemIcons.Application,Text="学习时光",ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=delegate{Open();};
  // Saving every 30 seconds moves CheckpointUtcMs on, the time up to which a timer left running
  // is kept after a crash.
  int ticks=0;var clock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};clock.Tick+=delegate{ShowClock();if(store.IsRunning&&++ticks%30==0)store.Save();};clock.Start();
  // Fills the lists and clock once before the window is first shown.
  Refresh();
 }
 /// <summary>
 /// width sets the fixed box width; text is the optional initial content.
 /// </summary>
 private static TextBox Box(double width,string text=""){return new TextBox{Width=width,Text=text,Margin=new Thickness(2)};}
 private static TextBlock Label(string text){return new TextBlock{Text=text,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(6,0,2,0)};}
 private static StackPanel Stack(Orientation orientation,params UIElement[] items){var panel=new StackPanel{Orientation=orientation,Margin=new Thickness(2)};foreach(var item in items)panel.Children.Add(item);return panel;}
 private static StackPanel Row(params UIElement[] items){return Stack(Orientation.Horizontal,items);}
 private static GroupBox Group(string header,params UIElement[] rows){return new GroupBox{Header=header,Content=Stack(Orientation.Vertical,rows),Margin=new Thickness(6)};}
 /// <summary>
 /// Every action refreshes the whole window when it succeeds.
 /// </summary>
 private Button Act(string text,Action action){var button=new Button{Content=text,Margin=new Thickness(2),Padding=new Thickness(8,1,8,1)};button.Click+=delegate{action();Refresh();};return button;}
 /// <summary>
 /// Lists show Value and select by Key, the id, so a refresh keeps the selected item.
 /// </summary>
 private static T Chooser<T>() where T:Selector,new(){return new T{DisplayMemberPath="Value",SelectedValuePath="Key",MinWidth=140,MaxHeight=160,Margin=new Thickness(2)};}
 private static KeyValuePair<string,string> Pair(string key,string value){return new KeyValuePair<string,string>(key,value);}
 /// <summary>
 /// Replacing ItemsSource drops the selection, so the old key is put back; if that id is gone, for
 /// example after a delete, nothing is selected and Picked will refuse until the user picks again.
 /// </summary>
 private static void Fill(Selector list,IEnumerable<KeyValuePair<string,string>> rows){object keep=list.SelectedValue;list.ItemsSource=rows.ToList();list.SelectedValue=keep;}
 /// <summary>
 /// SelectedItem, not SelectedValue: an emptied list keeps its last SelectedValue.
 /// </summary>
 private static string Picked(Selector list){if(list.SelectedItem==null)throw new InvalidDataException("请先在列表中选择一项。");return (string)list.SelectedValue;}
 /// <summary>
 /// The trailing space separates the state from the title in the list row.
 /// </summary>
 private static string Done(bool done){return done?"已完成 ":"未完成 ";}
 /// <summary>
 /// Only checks that the text is an integer after trimming; " 45 " gives 45 and "-5" passes too, so
 /// range checks are left to the store.
 /// </summary>
 private static int Minutes(TextBox box){int n;if(!Int32.TryParse(box.Text.Trim(),out n))throw new InvalidDataException("分钟数须为整数。");return n;}
 /// <summary>
 /// Needs exactly this pattern under the invariant culture: "2026-03-01 09:00" parses, while
 /// "2026-3-1 9:00" or a missing time throws.
 /// </summary>
 private static DateTime When(TextBox box){DateTime d;if(!DateTime.TryParseExact(box.Text.Trim(),"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new InvalidDataException("开始时间须为 yyyy-MM-dd HH:mm。");return d;}
 /// <summary>
 /// Drops fractional seconds and lets hours grow past 24; 3725.9 becomes 3725, shown as 1:02:05.
 /// </summary>
 private static string Clock(double seconds){long s=(long)seconds;return String.Format("{0}:{1:00}:{2:00}",s/3600,s/60%60,s%60);}
 /// <summary>
 /// Falls back to today when the date picker is cleared.
 /// </summary>
 private string PlanDay{get{return Store.Day(day.SelectedDate??DateTime.Today);}}
 /// <summary>
 /// The first planTask entry has the key "", so both "no link" and no selection come out as "".
 /// </summary>
 private string PlanTaskId{get{return (string)planTask.SelectedValue??"";}}
 /// <summary>
 /// Picked throws first when nothing is selected; otherwise the id comes from a list built from
 /// store.State.
 /// </summary>
 private StudyPlan Plan(){string id=Picked(plans);return store.State.Plans.First(p=>p.Id==id);}
 private LongTask Task(){string id=Picked(tasks);return store.State.LongTasks.First(t=>t.Id==id);}
 /// <summary>
 /// Runs use only when the user confirms; ShowDialog returns false or null on cancel, and then
 /// nothing happens.
 /// </summary>
 private void Pick(FileDialog dialog,Action<string> use){dialog.Filter="JSON 文件|*.json";if(dialog.ShowDialog(Main)==true)use(dialog.FileName);}
 /// <summary>
 /// Show alone does not restore a minimized window, so the state is reset before activating it.
 /// </summary>
 private void Open(){Main.Show();if(Main.WindowState==WindowState.Minimized)Main.WindowState=WindowState.Normal;Main.Activate();}
 private void Quit(){
  // When the save fails the timer still stops in memory, and the exception asks the user to keep
  // the window open and export a backup.
  try{store.Pause();}catch{store.PauseInMemory();throw;}
  // Reached only when the pause succeeded; a throw above leaves the tray icon and the application
  // running.
  tray.Visible=false;tray.Dispose();Application.Current.Shutdown();
 }
 /// <summary>
 /// A null record means the timer was shorter than the store's minimum and was dropped;
 /// lastSessionId then keeps the earlier session.
 /// </summary>
 private void Finish(){var record=store.Finish();if(record!=null)lastSessionId=record.Id;else MessageBox.Show(Main,"本次计时不足 "+Store.MinimumStudySeconds/60+" 分钟，没有保存记录。","学习时光");}
 /// <summary>
 /// Chooses the running session while a timer is active, otherwise the last one finished here; when
 /// no entry is found the null id is passed on, which the store refuses with InvalidDataException.
 /// </summary>
 private void SaveContent(){var entry=store.FindLatestContent(store.State.Active!=null?store.State.Active.Id:lastSessionId);store.SetStudyContent(entry==null?null:entry.Id,content.Text);}
 /// <summary>
 /// Runs every second and on each Refresh, so both lines include the running timer's time.
 /// </summary>
 private void ShowClock(){
  var a=store.State.Active;today.Text="今日已学 "+Clock(store.SecondsOn(Store.Day(DateTime.Today)))+"，每日目标 "+store.State.GoalMinutes+" 分钟";
  status.Text=a==null?"当前没有计时":a.Title+"（"+a.Category+"） "+Clock(store.ActiveSeconds(Store.NowMs()))+(store.IsRunning?" 计时中":" 已暂停");
 }
 private void Refresh(){
  // Pause and finish are usable only while a timer exists, running or paused.
  ShowClock();goal.Text=store.State.GoalMinutes.ToString();pause.IsEnabled=finish.IsEnabled=store.State.Active!=null;string date=PlanDay;
  // The leading "" entry lets a plan be saved with no long task.
  Fill(planTask,new[]{Pair("","无")}.Concat(store.State.LongTasks.Select(t=>Pair(t.Id,t.Title))));
  // Each row shows the time counted for that plan on that date, and the linked task's title when
  // one exists; FirstOrDefault yields null for an unlinked plan, which concatenates as nothing.
  Fill(plans,store.State.Plans.Where(p=>p.Date==date).Select(p=>Pair(p.Id,Done(p.Done)+p.Title+"（"+p.Category+"） "+Clock(store.SecondsOn(date,p.Id))+" / "+p.TargetMinutes+" 分钟"+store.State.LongTasks.Where(t=>t.Id==p.LongTaskId).Select(t=>" · 长期任务："+t.Title).FirstOrDefault())));
  // An empty due date is shown as open-ended; LongTaskSeconds is called with its default, which
  // the tests show includes the running timer.
  Fill(tasks,store.State.LongTasks.Select(t=>Pair(t.Id,Done(t.Done)+t.Title+"（"+t.Category+"） "+t.StartDate+" 至 "+(t.DueDate.Length==0?"无截止日期":t.DueDate)+" "+Clock(store.LongTaskSeconds(t.Id))+" / "+t.GoalMinutes+" 分钟")));
 }
}
}
