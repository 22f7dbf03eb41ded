// Plays the front's part for the plug-in and no more: gives it a terminal of its own, creates it,
// waits for Enter and disposes it.
using Plugin.App;
using Resto.Front.Api;

PluginContext.Operations = new FrontOperations();
using(new CouponPlugin()) {
	Console.WriteLine($"Coupon plug-in running; settings and log in {AppContext.BaseDirectory}. Press Enter to stop.");
	Console.ReadLine();
}

class FrontOperations : IOperationService, ITerminal
{
	public Guid Id { get; } = new("5d0b7a4e-1c2f-4e3a-9b8c-7d6e5f4a3b2c");
	public Guid TerminalsGroupId { get; } = new("a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d");
	public Guid? DepartmentId { get; } = new Guid("0f1e2d3c-4b5a-4968-8776-655443322110");
	public IRestaurant GetHostRestaurant() => null;
	public ITerminal GetHostTerminal() => this;
}
