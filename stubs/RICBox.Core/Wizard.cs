// Stand-in for the host's SDK RICBox.UI.WPF.Core (not served here): the wizard conductor and its
// screens, as plain Stylet screens (no WPF).
using ElmerexNET.Core.Events;
using Stylet;

namespace RICBox.UI.WPF.Core.Plugins
{
    /// <summary>What a product plug-in's wizard screens share.</summary>
    public class ProductPluginContext
    {
    }
}

namespace RICBox.UI.WPF.Core.Wizard
{
    public class WizardScreen<TContext> : Screen
    {
    }

    public class ScreenEntry<TContext>
    {
        /// <summary>The name is the host's key for the screen; the conductor only makes it.</summary>
        public ScreenEntry(string name, Func<WizardScreen<TContext>> create)
        {
            Create = create;
        }

        public Func<WizardScreen<TContext>> Create { get; }
    }

    /// <summary>Makes one screen of each entry when it is first activated.</summary>
    public abstract class WizardConductor<TContext> : Conductor<IScreen>.Collection.OneActive
    {
        protected WizardConductor(IEventAgg eventAggregator)
        {
        }

        public abstract IList<ScreenEntry<TContext>> Screens { get; }

        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            foreach (ScreenEntry<TContext> entry in Screens)
                Items.Add(entry.Create());
        }
    }
}
