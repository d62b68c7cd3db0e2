namespace Dashboard {
    using System.Windows;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.Prism.UnityExtensions;
    using Microsoft.Practices.Unity;
    using Module1;

    /// <summary>
    /// Adds Module1 to the catalog and shows the Shell window. Once the module has registered its
    /// views, each region navigates to its view by the name that ModuleInit registers.
    /// </summary>
    public class Bootstrapper : UnityBootstrapper {
        protected override DependencyObject CreateShell() {
            return Container.Resolve<Shell>();
        }

        protected override void InitializeShell() {
            base.InitializeShell();
            Application.Current.MainWindow = (Window) Shell;
            Application.Current.MainWindow.Show();
        }

        protected override void ConfigureModuleCatalog() {
            base.ConfigureModuleCatalog();
            ((ModuleCatalog) ModuleCatalog).AddModule(typeof(ModuleInit));
        }

        protected override void InitializeModules() {
            base.InitializeModules();
            var regionManager = Container.Resolve<IRegionManager>();
            regionManager.RequestNavigate("BrokerRegion", "BrokerSelector");
            regionManager.RequestNavigate("StatusRegion", "BrokerStatusView");
            regionManager.RequestNavigate("DashboardRegion", "DashboardView");
            regionManager.RequestNavigate("SubscriptionsRegion", "SubscriptionsView");
            regionManager.RequestNavigate("PublishRegion", "PublishView");
        }
    }
}
