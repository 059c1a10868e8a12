// Stand-in for PriviNor.Common.Services.ServiceProvider of the CFX Manager assemblies: the host's
// service registry. The host registers its services when it starts; with no host here, each
// service is made on its first request and kept.
using System;
using System.Collections.Generic;

namespace PriviNor.Common.Services
{
    public class ServiceProvider
    {
        private static readonly ServiceProvider s_Instance = new ServiceProvider();
        private readonly Dictionary<Type, object> m_Services = new Dictionary<Type, object>();

        public static ServiceProvider GetInstance()
        {
            return s_Instance;
        }

        public object GetService(Type serviceType)
        {
            lock (m_Services)
            {
                object service;
                if (!m_Services.TryGetValue(serviceType, out service))
                {
                    service = Activator.CreateInstance(serviceType);
                    m_Services.Add(serviceType, service);
                }
                return service;
            }
        }
    }
}
