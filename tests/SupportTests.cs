/*
 * Checks batch splitting by elapsed time and by weight, nested progress scopes, notifier
 * attachment, and path parsing and reduction. Each test compares against concrete expected values,
 * and the paths are built with the shared Path helper.
 */
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Xunit;
using static Zenlelio.WELVIREL.PiWeb.QdbImage.Tests.TestDatabase;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   public class SupportTests
   {
      [Fact]
      public void BatchesGrowWhileTheCallerIsFastAndShrinkWhenItIsSlow()
      {
         // With an hour as the budget every batch counts as fast, so sizes double from one; after
         // 1+2+4+8+16+32 = 63 items, the last batch takes the remaining 37.
         Assert.Equal( [1, 2, 4, 8, 16, 32, 37], Enumerable.Range( 0, 100 ).Split( TimeSpan.FromHours( 1 ) ).Select( b => b.Length ) );
         // A zero budget makes each batch count as slow, so the size never grows past one item.
         Assert.All( Enumerable.Range( 0, 5 ).Split( TimeSpan.Zero ), b => Assert.Single( b ) );
      }

      [Fact]
      public void WeightedBatchesStayWithinTheMaximumAndHoldOneItemAtLeast()
      {
         // The items are their own weights and the maximum is 6: 7 still forms a batch alone,
         // while 3+3 and 5+1 each reach exactly 6.
         Assert.Equal( ["7", "3,3", "5,1"], new[] { 7, 3, 3, 5, 1 }.Split( 6, x => x ).Select( b => string.Join( ",", b ) ) );
      }

      [Fact]
      public void NestedScopesAdvanceTheProgress()
      {
         var notifier = new Notifier();
         // The outer scope spans 0 to 100 in four steps, so one SetProgress moves the progress to
         // 25.
         using (notifier.PushScope( 100, 0, 4 ))
         {
            notifier.SetProgress();
            using (notifier.PushScope( 50 ))
               Assert.Equal( 25, notifier.Progress );
            // Closing the inner scope adds 12.5, half of a 25 step, yet the next SetProgress lands
            // on 50, the second step, and not on 62.5.
            Assert.Equal( 37.5, notifier.Progress );
            notifier.SetProgress();
            Assert.Equal( 50, notifier.Progress );
         }
      }

      [Fact]
      public void AttachedNotifiersReachTheListenersUntilDetached()
      {
         var notifier = new Notifier();
         var other = new Notifier();
         var seen = new List<string>();
         notifier.Notified += ( message, _ ) => seen.Add( message );

         // Messages sent through other reach the listener only between AttachTo and DetachFrom,
         // while the notifier's own message still arrives after detaching.
         notifier.AttachTo( [other] );
         other.SendMessage( "attached" );
         notifier.DetachFrom( [other] );
         other.SendMessage( "detached" );
         using (notifier.PushMessage( "own" ))
            Assert.Equal( ["attached", "own"], seen );
      }

      [Fact]
      public void PathRules()
      {
         // The C# literal holds a backslash before the first slash, which keeps A/B a single part
         // name; the unescaped slash then separates C.
         Assert.Equal( new PathInformation( [new( InspectionPlanEntity.Part, "A/B" ), new( InspectionPlanEntity.Part, "C" )] ), PathHelper.String2PartPathInformation( "A\\/B/C" ) );
         Assert.Equal( [Path( "A" ), Path( "B" )], new[] { Path( "A/X" ), Path( "A" ), Path( "B" ), Path( "A" ) }.RemoveChildPathsAndDoublePaths() );
         Assert.Equal( Path( "A" ), new[] { Path( "A", "C1" ), Path( "A/B", "C2" ) }.FindCommonParentPart() );
         Assert.Equal( Path( "A/B" ), new[] { Path( "A/B", "C2" ) }.FindCommonParentPart() );
      }
   }
}
