/* Remplacant des deux appels a l'hote Windows que fait l'installeur sous Mono (Linux) :
   kernel32 AttachConsole et user32 SendMessageW. Construit en libwin32.so par
   OctopusSetup.csproj ; stubs/OctopusSetup.exe.config y renvoie ces deux DLL. */

/* Sous Linux, le processus ecrit deja dans le terminal de son parent : rien a rattacher. */
int AttachConsole(int idProcessus)
{
    return 1;
}

/* Pas de texte d'indication (EM_SETCUEBANNER) dans les champs de Mono : le message est ignore. */
long SendMessageW(void *fenetre, int message, void *wParam, void *lParam)
{
    return 0;
}
