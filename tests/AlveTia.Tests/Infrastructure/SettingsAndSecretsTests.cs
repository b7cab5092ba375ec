/*
 * Checks the settings repository and the secrets service together over a SQLite file of their own.
 * Each test changes the single settings row through GetOrCreateAsync and SaveAsync, then reads it
 * back through the services, so each check goes through the database.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTia.Tests.Infrastructure;

public class SettingsAndSecretsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp database and its
    /// own singleton services.
    /// </summary>
    private readonly TestDatabase _database = new(services =>
    {
        // The test protector turns text into a "test:" prefix plus Base64, which is why a stored
        // key differs from the plain one yet still reads back.
        services.AddSingleton<ISecretProtector, ReversibleProtector>();
        services.AddSingleton<IAppDefaultSecretsProvider, AppDefaultSecretsProvider>();
        services.AddTransient<IAppSettingsRepository, AppSettingsRepository>();
        services.AddSingleton<IAppSecretsService, AppSecretsService>();
    });

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task GetOrCreate_MakesTheSingleSettingsRowOnceAndSaveKeepsChanges()
    {
        var repository = _database.Get<IAppSettingsRepository>();

        var created = await repository.GetOrCreateAsync();
        created.SiteName = "North Site";
        created.ScanRanges.Add(new ScanRange { StartIp = "10.0.0.1", EndIp = "10.0.0.50" });
        await repository.SaveAsync(created);
        var again = await repository.GetOrCreateAsync();

        // The first row is expected to carry Id 1 and a non-empty SiteId that the second call
        // returns unchanged, so no second row was made.
        Assert.Equal(1, again.Id);
        Assert.NotEqual(Guid.Empty, again.SiteId);
        Assert.Equal(created.SiteId, again.SiteId);
        Assert.Equal("North Site", again.SiteName);
        Assert.Equal("10.0.0.50", Assert.Single(again.ScanRanges).EndIp);
        // A fresh context from the factory counts the rows in the file, not entities tracked by
        // the repository.
        using var db = _database.CreateContext();
        Assert.Equal(1, db.SiteSettings.Count());
    }

    [Fact]
    public async Task ASecretSavedThroughTheSettingsIsReadBackAndOthersFallBackToTheDefaults()
    {
        var secrets = _database.Get<IAppSecretsService>();
        var repository = _database.Get<IAppSettingsRepository>();
        var settings = await repository.GetOrCreateAsync();
        settings.WeatherApiKeyEncrypted = secrets.Protect("owm-key");
        settings.TelegramBotTokenEncrypted = secrets.Protect("123:abc");
        settings.TelegramChatId = "-100200";
        await repository.SaveAsync(settings);

        Assert.NotEqual("owm-key", settings.WeatherApiKeyEncrypted);
        Assert.Equal("owm-key", await secrets.GetWeatherApiKeyAsync());
        var telegram = await secrets.GetTelegramDefaultsAsync();
        Assert.Equal(("123:abc", "-100200"), (telegram.BotToken, telegram.ChatId));
        // No email defaults were stored, so the server is expected empty; with no MQTT password
        // set, the call yields null.
        Assert.Equal(string.Empty, (await secrets.GetDefaultEmailSettingsAsync()).SmtpServer);
        Assert.Null(secrets.GetMqttPassword(settings));
        var cloud = await secrets.GetCloudStorageSettingsAsync();
        // Cloud settings were never written to this row, so CloudConfig's values are expected.
        Assert.Equal((CloudConfig.BucketName, CloudConfig.AccessKey), (cloud.BucketName, cloud.AccessKey));
        Assert.Equal("pool-key", secrets.GetMiningPoolApiKey(new MiningPool { ApiKey = "pool-key" }));
    }

    [Fact]
    public async Task SeedDefaultSecrets_StoresOnlyWhatTheSiteLacks()
    {
        var secrets = _database.Get<IAppSecretsService>();
        var repository = _database.Get<IAppSettingsRepository>();
        var settings = await repository.GetOrCreateAsync();
        settings.CloudBucketName = "site-bucket";
        await repository.SaveAsync(settings);

        // Seeding runs after the bucket name is saved, so the test can tell a kept site value from
        // a filled-in default.
        await secrets.SeedDefaultSecretsAsync();

        var seeded = await repository.GetOrCreateAsync();
        Assert.Equal("site-bucket", seeded.CloudBucketName);
        Assert.Equal(CloudConfig.ServiceUrl, seeded.CloudServiceUrl);
        Assert.Equal(CloudConfig.SecretKey, secrets.Unprotect(seeded.CloudSecretKeyEncrypted));
        Assert.Equal(string.Empty, seeded.WeatherApiKeyEncrypted);
        // Hashing is expected to repeat for equal input and to differ when only letter case
        // changes.
        Assert.Equal(secrets.HashSecret("key"), secrets.HashSecret("key"));
        Assert.NotEqual(secrets.HashSecret("key"), secrets.HashSecret("Key"));
    }
}
