/*
 * Prism module setup that fills the Unity container when the module initializes. It registers one
 * shared MQTT client, then five views, each registered as object under its type name. Resolving a
 * view by that name runs its factory, which asks the container for the concrete view, so
 * constructor dependencies such as the shared client are injected.
 */
namespace Module1 {
    using Common.Views;
    using mosquitto.net;
    using Microsoft.Practices.Unity;
    using Module1.Views;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.Regions;

    public class ModuleInit : IModule {
        private readonly IUnityContainer _container;
        private readonly IRegionManager _regionManager;

        public ModuleInit(IUnityContainer container, IRegionManager regionManager) {
            _container = container;
            _regionManager = regionManager;
        }

        public void Initialize() {
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // One client for the container, so every view acts on the client that BrokerSelector
            // connects. Its id is this process id, so two running copies use different client ids.
            _container.RegisterType<IMosquitto>(new ContainerControlledLifetimeManager(),
                new InjectionFactory((c) => MosquittoFactory.Default(pid.ToString(), false)));
            // Prism region navigation resolves these object registrations, keyed by type name,
            // when a view is requested by name.
            _container.RegisterType<object>(typeof(BrokerSelector).Name,
              new InjectionFactory((c) => _container.Resolve<BrokerSelector>()));
            _container.RegisterType<object>(typeof(BrokerStatusView).Name,
                new InjectionFactory((c) => _container.Resolve<BrokerStatusView>()));
            _container.RegisterType<object>(typeof(DashboardView).Name,
                new InjectionFactory((c) => _container.Resolve<DashboardView>()));
            _container.RegisterType<object>(typeof(SubscriptionsView).Name,
                new InjectionFactory((c) => _container.Resolve<SubscriptionsView>()));
            _container.RegisterType<object>(typeof(PublishView).Name,
                new InjectionFactory((c) => _container.Resolve<PublishView>()));
        }
    }
}
