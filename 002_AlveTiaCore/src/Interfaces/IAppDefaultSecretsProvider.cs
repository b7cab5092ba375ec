/*
 * Supplies the built-in set of default secrets as one AppDefaultSecrets value.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IAppDefaultSecretsProvider
{
    AppDefaultSecrets GetDefaults();
}
