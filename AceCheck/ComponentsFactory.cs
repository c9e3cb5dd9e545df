/*
 * Builds the list of checks to run: two registry checks always, plus administrator and HTTP checks
 * when their flags are set before CreateComponents.
 */
using System.Collections.Generic;

namespace AceCheck
{
    public interface IComponentsFactory
    {
        List<IComponentToCheck> CreateComponents();
    }

    public class ComponentsFactory : IComponentsFactory
    {
        public bool Admin = false;
        public bool Http = false;

        public List<IComponentToCheck> CreateComponents()
        {
            // The parameterless RegistryCheck writes under the current user's hive; the true one
            // writes under the local machine's.
            List<IComponentToCheck> components = new List<IComponentToCheck>(){
                new RegistryCheck(),
                new RegistryCheck(true)
            };
            if (Admin) {
                components.Add(new AdministratorCheck());
            }

            if (Http) {
                components.Add(new NetSHCheck());
            }
            return components;
        }
    }
}
