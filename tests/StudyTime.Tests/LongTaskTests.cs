/*
 * Checks the long task rules: editing, completing and deleting a task, how its progress is summed,
 * which start and due dates are refused, and manual entries with their overlap, future and minimum
 * checks. Each test starts with an empty store in a new folder.
 */
using System;
using System.IO;
using System.Linq;
using StudyTime;
using Xunit;
public class LongTaskTests {
 private static readonly string Today=Store.Day(DateTime.Today),Tomorrow=Store.Day(DateTime.Today.AddDays(1));
 /// <summary>
 /// Deleting is refused while a timer runs on the task; after finishing, the delete goes through
 /// and the linked plan is left with an empty LongTaskId.
 /// </summary>
 [Fact] public void TaskIsAddedUpdatedDoneAndDeletedUnlinkingItsPlans(){
  var store=new Store(TimerTests.NewFolder());var task=store.AddLongTask("考研","数学",Today,"",6000);store.AddPlan(Today,"高数","数学",60,task.Id);
  store.UpdateLongTask(task.Id,"考研数学","数学",Today,Tomorrow,9000);store.SetLongTaskDone(task.Id,true);
  var t=store.State.LongTasks.Single();Assert.Equal("考研数学",t.Title);Assert.Equal(Tomorrow,t.DueDate);Assert.Equal(9000,t.GoalMinutes);Assert.True(t.Done);
  store.BeginLongTask(task.Id);Assert.Throws<InvalidDataException>(()=>store.DeleteLongTask(task.Id));store.Finish();
  store.DeleteLongTask(task.Id);Assert.Empty(store.State.LongTasks);Assert.Equal("",store.State.Plans.Single().LongTaskId);
 }
 /// <summary>
 /// 660 finished seconds through a linked plan plus 600 running seconds give 1260; passing false
 /// leaves out the running timer, giving 660.
 /// </summary>
 [Fact] public void ProgressCountsFinishedSessionsAndTheRunningTimer(){
  var store=new Store(TimerTests.NewFolder());var task=store.AddLongTask("考研","数学",Today,"",6000);var plan=store.AddPlan(Today,"高数","数学",60,task.Id);
  store.Begin(plan.Id,plan.Title,plan.Category);TimerTests.Pass(store,660);store.Finish();store.BeginLongTask(task.Id);TimerTests.Pass(store,600);
  Assert.Equal(1260,store.LongTaskSeconds(task.Id),0);Assert.Equal(660,store.LongTaskSeconds(task.Id,false),0);
 }
 /// <summary>
 /// A start moved past an existing plan's date, a due date before the start, and beginning a task
 /// that starts tomorrow are all refused, and the failed begin leaves no timer behind.
 /// </summary>
 [Fact] public void TaskDatesAreRefusedPastItsPlansAndBeforeItStarts(){
  var store=new Store(TimerTests.NewFolder());var task=store.AddLongTask("考研","数学",Today,"",6000);store.AddPlan(Today,"高数","数学",60,task.Id);
  Assert.Throws<InvalidDataException>(()=>store.UpdateLongTask(task.Id,"考研","数学",Tomorrow,"",6000));
  Assert.Throws<InvalidDataException>(()=>store.AddLongTask("雅思","英语",Tomorrow,Today,3000));
  var later=store.AddLongTask("雅思","英语",Tomorrow,"",3000);Assert.Throws<InvalidDataException>(()=>store.BeginLongTask(later.Id));Assert.Null(store.State.Active);
 }
 /// <summary>
 /// 9:00 for 30 minutes gives 1800 s, and 9:30 for 10 minutes only touches it, so the day totals
 /// 2400 s; starting at 9:20 overlaps, 10 minutes from 5 minutes ago would end in the future, and 9
 /// minutes is under the minimum.
 /// </summary>
 [Fact] public void ManualEntryIsKeptAndRefusedWhenItOverlapsLiesAheadOrIsShort(){
  var store=new Store(TimerTests.NewFolder());var nine=new DateTime(2026,3,1,9,0,0);
  Assert.Equal(1800,store.AddManual("复习",nine,30).DurationSeconds);store.AddManual("复习",nine.AddMinutes(30),10);Assert.Equal(2400,store.SecondsOn("2026-03-01"),3);
  Assert.Throws<InvalidDataException>(()=>store.AddManual("复习",nine.AddMinutes(20),30));Assert.Throws<InvalidDataException>(()=>store.AddManual("复习",DateTime.Now.AddMinutes(-5),10));
  Assert.Throws<InvalidDataException>(()=>store.AddManual("复习",nine.AddDays(1),9));Assert.Equal(2,store.State.Sessions.Count);
 }
}
