/*
 * Covers provisioning, operator sign-in and administrator sign-in against one shared test
 * database. Operators are created through OperatorAdministration while signed in as the
 * administrator. MySqlLegacyOperatorService then authenticates them, changes passwords, reports
 * the profile and signs out, while direct SQL reads check what provisioning left in the tables.
 * Each test uses its own login so the shared rows do not collide.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql.Identity;

namespace Zenvitor.Tests;

public sealed class IdentityTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>A non-administrative operator (level 1, profile 1), created through the Administrator.</summary>
    async Task CreateOperatorAsync(string login, string pin)
    {
        // Signs in as the administrator for every operator created.
        var admin = await OperatorAdministration.SignInAsync(db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        // A null first argument and id 0 create a new user with the given pin.
        await admin.SaveUserAsync(null, new UserRow(0, "Operador " + login, login, "", "", 1, 1, 0, 0, 1, false, false, 0), pin, null, []);
    }

    [Fact]
    public async Task Provisioning_creates_the_company_with_its_administrator_and_refuses_a_second_run()
    {
        await using var cn = await db.OpenRootAsync();
        // The company, unit 1 with its sub-unit and currency, and user 1 on profile 1 at level 3
        // must all exist for the single row to come back.
        var company = await cn.QuerySingleAsync<(string, string, string, string, string)>("""
            SELECT e.NIF,u.NOME,s.NOME,m.CODIGO,a.LOGIN_PASS FROM empresas e JOIN unidades u ON u.ID=1
            JOIN sub_unidades s ON s.UNIDADE_ID=u.ID JOIN moedas m ON m.CODIGO=u.MOEDA_CODIGO
            JOIN utilizador a ON a.ID=1 AND a.PERFIL=1 AND a.NIVEL_ID=3
            """);
        // The stored password is the upper-case hex MD5 of the UTF-8 PIN, as Convert.ToHexString
        // produces it.
        Assert.Equal((TestDatabase.TaxNumber, "Empresa de Teste", "Armazém Central", "AOA",
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(TestDatabase.AdminPin)))), company);
        var catalogue = await PermissionCatalog.ReadAsync(cn, null!, 1);
        var granted = await cn.QueryAsync<string>("SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL=1 AND PERMITE=-1");
        Assert.NotEmpty(catalogue);
        // Profile 1 is granted every catalogue key with PERMITE = -1, and no key outside it.
        Assert.Equal(catalogue.Select(p => p.Key).Order(), granted.Order());

        // The target already holds the provisioned company, so a second run throws.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => PlatformProvisioning.InitializeAsync(db.Target,
            new NewPlatform("Outra", "5417000002", "A", "AOA", "Outro", "OUTRO"), "9999"));
        Assert.Equal("A base de destino não está vazia.", again.Message);
    }

    [Fact]
    public async Task Operator_signs_in_changes_the_password_reads_the_profile_and_signs_out()
    {
        await CreateOperatorAsync("OPER1", "4321");
        var identity = new MySqlLegacyOperatorService(db.Connections);
        // OPER1 is listed with profile 1's name, Administrador.
        Assert.Contains(await identity.ListLoginChoicesAsync(), c => c is { Login: "OPER1", CanSignIn: true, ProfileName: "Administrador" });
        // The lower-case login is still matched, since only the PIN is wrong here, and a failed
        // attempt leaves no profile.
        Assert.False((await identity.AuthenticateAsync("oper1", "9999")).Succeeded);
        Assert.Null(await identity.GetProfileAsync());

        Assert.True((await identity.AuthenticateAsync("oper1", "4321")).Succeeded);
        // 12ab fails the policy with its own message, and a wrong current password also fails.
        Assert.Equal(OperatorPasswordPolicy.NewPasswordError, (await identity.ChangePasswordAsync("4321", "12ab")).Message);
        Assert.False((await identity.ChangePasswordAsync("0000", "5678")).Succeeded);
        Assert.True((await identity.ChangePasswordAsync("4321", "5678")).Succeeded);
        var profile = await identity.GetProfileAsync();
        Assert.Equal(("OPER1", "Operador OPER1"), (profile?.Login, profile?.DisplayName));
        // A successful change records its time.
        Assert.NotNull(profile?.PasswordChangedAtUtc);

        identity.SignOut();
        // Signing out a second time is harmless.
        identity.SignOut();
        Assert.Null(await identity.GetProfileAsync());
        // The old PIN stops working after the change.
        Assert.False((await identity.AuthenticateAsync("OPER1", "4321")).Succeeded);
        Assert.True((await identity.AuthenticateAsync("OPER1", "5678")).Succeeded);

        // A disabled account loses its session and its choice.
        await using var cn = await db.OpenRootAsync();
        // OPTACESSO is set directly in the table, and the open session's next profile read
        // reflects it without signing in again.
        await cn.ExecuteAsync("UPDATE utilizador SET OPTACESSO=-1 WHERE LOGIN_NOME='OPER1'");
        Assert.Null(await identity.GetProfileAsync());
        Assert.Contains(await identity.ListLoginChoicesAsync(), c => c is { Login: "OPER1", CanSignIn: false });
    }

    [Fact]
    public async Task Administrator_signs_in_and_a_non_administrator_is_refused()
    {
        await CreateOperatorAsync("OPER2", "4321");
        // The administrator's user list is not empty after sign-in.
        Assert.NotEmpty(await (await OperatorAdministration.SignInAsync(db.Target, "admin", TestDatabase.AdminPin)).UsersAsync());
        // OPER2 is created as a level-1 operator and is refused with this message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => OperatorAdministration.SignInAsync(db.Target, "OPER2", "4321"));
        Assert.Equal("A operação exige uma conta administrativa da empresa.", refused.Message);
        // A wrong PIN for the administrator is refused with the same exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OperatorAdministration.SignInAsync(db.Target, "ADMIN", "0000"));
    }
}
