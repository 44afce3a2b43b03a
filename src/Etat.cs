/*
 * States and contracts shared by the workstation and its views: the relay link state, the steps of
 * a technician session, the agent that captures and drives a screen, and the view of a workstation
 * that the windows read, whether it runs in this process (PosteCore) or in the service
 * (ClientService).
 */
using System;
using System.Collections.Generic;

namespace Onyx
{
    /// <summary>Sa valeur entière passe par le pont du service : HorsLigne vaut 0.</summary>
    public enum EtatRelais { HorsLigne = 0, EnLigne }

    public enum EtatTech { Recherche, Appel, Attente, Active, Reprise, Finie }

    /// <summary>Capture l'écran et joue la souris : dans ce processus ou dans un agent à part.</summary>
    public interface IAgent : IDisposable
    {
        event Action<byte[], Priorite> Sortie;
        event Action Perdu;
        bool Preparer();
        void Demarrer();
        void Entree(byte[] m);
    }

    /// <summary>Ce que l'interface voit du poste.</summary>
    public interface IPosteVue : IDisposable
    {
        long Numero { get; }
        string Code { get; }
        EtatRelais Relais { get; }
        bool Permanent { get; }
        IReadOnlyList<SessionVue> Sessions { get; }
        bool EstService { get; }
        event Action Change;
        event Action<SessionVue> Demande;
        event Action<string, string, string> Chat;
        void NouveauCode();
        void Repondre(string session, bool accepte);
        void Couper(string session);
        void EnvoyerChat(string session, string texte);
    }
}
