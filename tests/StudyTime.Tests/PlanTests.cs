/*
 * Checks daily plans: adding, linking, updating, completing and deleting them, how recorded time
 * is credited to a plan, and which changes are refused. Each test uses an empty store in a new
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using StudyTime;
using Xunit;
public class PlanTests {
 private static readonly string Today=Store.Day(DateTime.Today);
 /// <summary>
 /// The update trims the title's spaces, and an empty task id removes the link.
 /// </summary>
 [Fact] public void PlanIsAddedLinkedUpdatedDoneAndDeleted(){
  var store=new Store(TimerTests.NewFolder());var task=store.AddLongTask("考研","数学",Today,"",6000);var plan=store.AddPlan(Today,"高数","数学",60,task.Id);
  Assert.Equal(task.Id,store.State.Plans.Single().LongTaskId);store.UpdatePlan(plan.Id," 线代 ","数学",90,"");
  var p=store.State.Plans.Single();Assert.Equal("线代",p.Title);Assert.Equal(90,p.TargetMinutes);Assert.Equal("",p.LongTaskId);
  store.SetPlanDone(plan.Id,true);Assert.True(store.State.Plans.Single().Done);store.DeletePlan(plan.Id);Assert.Empty(store.State.Plans);
 }
 /// <summary>
 /// Time on plan a is summed over today and yesterday, since Pass can move the start back across
 /// midnight; plan b gets none.
 /// </summary>
 [Fact] public void TimeCountsForItsPlanOnly(){
  var store=new Store(TimerTests.NewFolder());var a=store.AddPlan(Today,"高数","数学",60);var b=store.AddPlan(Today,"英语","英语",30);
  store.Begin(a.Id,a.Title,a.Category);TimerTests.Pass(store,660);Assert.Equal(660,TimerTests.AroundToday(store,a.Id),0);
  store.Finish();Assert.Equal(660,TimerTests.AroundToday(store,a.Id),0);Assert.Equal(0,TimerTests.AroundToday(store,b.Id));
 }
 /// <summary>
 /// A plan dated before its task starts is refused, and while its timer runs the plan can be
 /// neither relinked nor deleted, so the link stays on the first task.
 /// </summary>
 [Fact] public void PlanIsRefusedBeforeItsTaskAndWhileItsTimerRuns(){
  var store=new Store(TimerTests.NewFolder());var first=store.AddLongTask("考研","数学",Today,"",6000);var second=store.AddLongTask("雅思","英语",Today,"",3000);
  Assert.Throws<InvalidDataException>(()=>store.AddPlan(Store.Day(DateTime.Today.AddDays(-1)),"高数","数学",60,first.Id));
  var plan=store.AddPlan(Today,"高数","数学",60,first.Id);store.Begin(plan.Id,plan.Title,plan.Category);
  Assert.Throws<InvalidDataException>(()=>store.UpdatePlan(plan.Id,"高数","数学",60,second.Id));Assert.Throws<InvalidDataException>(()=>store.DeletePlan(plan.Id));
  Assert.Equal(first.Id,store.State.Plans.Single().LongTaskId);
 }
}
