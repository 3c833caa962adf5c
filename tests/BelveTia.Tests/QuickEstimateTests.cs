/*
 * Tests of QuickEstimateViewModel.RunAsync. It produces a CSV estimate with one row per matched
 * line item, or only the header row when nothing is matched. The ProgressText of each progress
 * step is recorded.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using BelveTia;
using BelveTia.ViewModels;
using Xunit;

namespace BelveTia.Tests
{
    public class QuickEstimateTests
    {
        [Fact]
        public async Task QuickEstimate_PricesEachMatchedLineItemOfTheGeneratedModel()
        {
            // Only doors and walls get line items here.
            await ModelingTests.ModelWithSavedLineItems(BuiltInCategory.OST_Doors, BuiltInCategory.OST_Walls);
            var vm = new QuickEstimateViewModel();
            var steps = new System.Collections.Generic.List<string>();
            vm.Progress.PropertyChanged += (s, e) => steps.Add(vm.Progress.ProgressText);

            await vm.RunAsync();

            Assert.Equal("text/csv", vm.EstimateContentType);
            var lines = Encoding.UTF8.GetString(vm.EstimateContent).Trim().Split('\n');
            Assert.Equal("LineItem,Name,Unit,Quantity,UnitCost,Cost", lines[0]);
            // Three doors; the two wall layers of gypsum board (2 x 225 SF) and the stud layer
            // (225 SF), to which the wall type's own EACH count of 2 walls is not added.
            Assert.Equal(new[]
            {
                "LI-061100,\"Wood stud wall framing\",SQFT,225,4.85,1091.25",
                "LI-081400,\"Interior wood door\",EACH,3,420.00,1260.00",
                "LI-092900,\"Gypsum board\",SQFT,450,2.35,1057.50",
            }, lines.Skip(1));
            Assert.Equal("Fetching the estimate...", steps.Last());
        }

        [Fact]
        public async Task QuickEstimate_OfAModelWithNoMatchedType_HasNoLines()
        {
            TestEnvironment.Reset();
            await RequestHandler.SignIn(TestEnvironment.User, TestEnvironment.Password);
            // No category is matched or saved, so only the header row is expected.
            await new CreateProjectViewModel { Zipcode = "10010" }.CreateAsync();
            var vm = new QuickEstimateViewModel();

            await vm.RunAsync();

            Assert.Equal("LineItem,Name,Unit,Quantity,UnitCost,Cost", Encoding.UTF8.GetString(vm.EstimateContent).Trim());
        }
    }
}
