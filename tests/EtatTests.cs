/*
 * Checks the state kept on disk. Config overwrites a JSON file, creating the folders it lacks, and
 * reads back an empty object for a file that is missing or not JSON. Identite keeps its secret,
 * number and permanent verifier across new instances on one folder. Coffre reads back a secret
 * whose plain text is absent from coffre.json and forgets it when null is written.
 */
using System;
using System.IO;
using Onyx;
using Xunit;

public class EtatTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which does not
    /// exist until something writes to it.
    /// </summary>
    readonly string dossier = Path.Combine(Path.GetTempPath(), "onyx-etat-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ConfigEcritPuisRelitUnFichierEtDonneUnObjetVideSansFichier()
    {
        var f = Path.Combine(dossier, "a", "demande.json");
        Config.Ecrire(f, new Json { ["erreur"] = "non" });
        Config.Ecrire(f, new Json { ["erreur"] = "oui" });
        Assert.Equal("oui", Config.Lire(f).Texte("erreur", ""));
        Assert.Empty(Config.Lire(Path.Combine(dossier, "absent.json")));
        File.WriteAllText(f, "pas du json");
        Assert.Empty(Config.Lire(f));
    }

    [Fact]
    public void IdentiteGardeSonSecretSonNumeroEtSonAccesPermanent()
    {
        var secret = new Identite(dossier).SecretBrut;
        Assert.True(secret.Length >= 40);
        // Numero and Permanent are set without any save call, yet fresh instances read them back,
        // so each assignment is expected to write at once.
        var i = new Identite(dossier) { Numero = 123456789 };
        Assert.Null(i.Permanent);
        var v = Verificateur.Creer("mot de passe du poste");
        i.Permanent = v;
        var relue = new Identite(dossier);
        Assert.Equal(secret, relue.SecretBrut);
        Assert.Equal(123456789, relue.Numero);
        Assert.Equal(v.V, relue.Permanent.V);
        Assert.Equal(v.Sel, relue.Permanent.Sel);
        relue.Permanent = null;
        Assert.Null(new Identite(dossier).Permanent);
    }

    [Fact]
    public void CoffreGardeUnSecretChiffreEtLOublie()
    {
        // Coffre writes to the user folder rather than the temporary one, so a random key keeps
        // runs from meeting each other's entries.
        var cle = "poste:" + Guid.NewGuid().ToString("N");
        Coffre.Ecrire(cle, "mot de passe");
        Assert.Equal("mot de passe", Coffre.Lire(cle));
        Assert.DoesNotContain("mot de passe", File.ReadAllText(Path.Combine(Config.DossierUtilisateur, "coffre.json")));
        Coffre.Ecrire(cle, null);
        Assert.Null(Coffre.Lire(cle));
    }
}
