/*
 * Supplies every user-visible text of the admin console in Portuguese or English, looked up by a
 * dotted key. One static class holds three things: the language in effect, two key-to-text tables
 * and a change event. The language is chosen from the UI culture when the class is first used.
 * Text is read through Get, which tries the current language's table, then English, then returns
 * the key itself. Setting Current or calling Toggle changes the language and raises
 * LanguageChanged, so subscribers fetch their labels again. Two internal key views let a test
 * compare the tables.
 */
namespace BelteRia.AdminConsole.Localization;

/// <summary>
/// The console's words, in the two languages the product speaks.
///
/// Portuguese when the machine's interface language is Portuguese, English otherwise.
/// Diagnostic codes and identifiers that an operator may paste into a ticket stay as
/// they are, untranslated: a code is something you search for, and two languages for
/// one code defeat the search.
///
/// English has to track Portuguese key for key. Every English line here is an
/// adaptation, not a word-for-word gloss, but the two dictionaries are still equal
/// line by line, so that switching language is a change of turn and never a change
/// of content.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Static field initializers run in textual order, so this runs while Portuguese and English
    /// are still null. Detect must never read either table, or the type initializer would fail and
    /// every later use of Strings would throw TypeInitializationException. The language is detected
    /// once, when the class is first touched. A later change to CurrentUICulture does not move it,
    /// and nothing in this class remembers a toggle from one run to the next.
    /// </summary>
    private static ConsoleLanguage current = Detect();

    /// <summary>
    /// Keys are compared ordinally, so case and punctuation must match exactly: "Nav.status" misses
    /// "nav.status" and falls through to the fallback in Get. Keys that end in a name, such as
    /// licensing.state.NotActivated or audit.outcome.Succeeded, only resolve if whoever builds them
    /// uses that exact casing. Index initializers go through the indexer setter, so a key written
    /// twice does not throw; the later line silently replaces the earlier one. Texts with {0}, {1},
    /// {2} are composite format strings. Each language must use the same indices, because a
    /// translation that asks for an index beyond the arguments supplied makes string.Format throw
    /// FormatException. "language.switch" holds the name of the other language, because it labels
    /// the button that switches to it.
    /// </summary>
    private static readonly Dictionary<string, string> Portuguese = new(StringComparer.Ordinal)
    {
        ["app.title"] = "BelteRia — Console de administração",
        ["language.switch"] = "English",

        ["nav.status"] = "Situação",
        ["nav.resources"] = "Recursos publicados",
        ["nav.sessions"] = "Sessões ativas",
        ["nav.certificate"] = "Certificado HTTPS",
        ["nav.licensing"] = "Licenciamento",
        ["nav.printAgents"] = "Clientes de Impressão",
        ["nav.audit"] = "Auditoria",
        ["nav.transfer"] = "Transferência",
        ["transfer.scope"] =
            "Transferência de arquivo entre o navegador de quem acessa e o servidor, pelo portal. A mudança vale para as sessões que começarem depois dela; as que já estão abertas seguem como estavam.",
        ["transfer.enabled"] = "Permitir transferência de arquivo",
        ["transfer.limits"] =
            "Limites desta instalação: {0} MB por arquivo, {1} MB por sessão, {2} arquivos por sessão. Vêm do appsettings e não se alteram aqui.",
        ["transfer.location"] = "Onde os arquivos ficam",
        ["transfer.location.product"] = "Numa pasta do produto, apagada quando a sessão termina",
        ["transfer.location.profile"] = "Na pasta do próprio usuário, que continua depois da sessão",
        ["transfer.location.product.hint"] =
            "O arquivo não sobrevive à sessão: quem sair perde o que enviou. O isolamento entre usuários é uma permissão que o produto aplica na pasta.",
        ["transfer.location.profile.hint"] =
            "O arquivo fica no perfil do usuário, numa pasta chamada \"BelteRia\", e continua lá na próxima sessão. O produto não a apaga — apagá-la destruiria arquivo de quem usa. O isolamento passa a ser o do próprio perfil, que o Windows já garante.",
        ["transfer.directions"] = "Direções permitidas",
        ["transfer.allowUpload"] = "Enviar arquivo do navegador para o servidor",
        ["transfer.allowDownload"] = "Baixar arquivo do servidor para o navegador",
        ["transfer.directions.hint"] =
            "As duas têm risco diferente: enviar traz arquivo de fora para dentro do servidor, baixar é saída de dado.",
        ["transfer.saved"] = "Configuração gravada. Vale para as sessões que começarem a partir de agora.",
        ["nav.branding"] = "Personalização",
        ["nav.secondFactor"] = "Segundo fator",

        ["secondFactor.scope"] = "Verificação de duas etapas do acesso WEB.",
        ["secondFactor.mode"] = "Quando o segundo fator é pedido",
        ["secondFactor.mode.disabled"] = "Desabilitado",
        ["secondFactor.mode.optional"] = "Opcional",
        ["secondFactor.mode.required"] = "Obrigatório",
        ["secondFactor.enrolled"] = "Contas inscritas",
        ["secondFactor.enrolled.empty"] =
            "Nenhuma conta se inscreveu ainda.",
        ["secondFactor.column.account"] = "Conta",
        ["secondFactor.column.enrolled"] = "Inscrita em",
        ["secondFactor.column.lastUsed"] = "Último uso",
        ["secondFactor.remove"] = "Remover inscrição",
        ["secondFactor.remove.hint"] =
            "É o socorro de quem perdeu o celular, e só existe aqui: o portal não deixa ninguém remover a própria inscrição, porque quem perdeu o aplicativo não consegue provar quem é. Removida, a conta entra com a senha sozinha até se inscrever de novo.",
        ["secondFactor.remove.confirm"] =
            "Remover a inscrição de {0}? A partir de agora essa conta entra no portal com a senha sozinha, até se inscrever de novo.",
        ["secondFactor.removed"] = "Inscrição removida.",
        ["secondFactor.saved"] = "Política gravada. Vale a partir do próximo login.",

        ["common.refresh"] = "Atualizar",
        ["common.working"] = "Falando com o serviço…",
        ["common.save"] = "Salvar",
        ["common.cancel"] = "Cancelar",
        ["common.remove"] = "Remover",
        ["common.close"] = "Fechar",
        ["common.yes"] = "Sim",
        ["common.no"] = "Não",
        ["common.none"] = "nenhum",
        ["common.never"] = "nunca",

        ["status.service"] = "Serviço",
        ["status.service.version"] = "Versão do BelteRia",
        ["status.service.startedAt"] = "No ar desde",
        ["status.cluster"] = "Modo cluster",
        ["status.cluster.standalone"] = "Instalação sozinha",
        ["status.cluster.accessNode"] = "Host de acesso",
        ["status.cluster.controlNode"] = "Control node",
        ["status.cluster.reachable"] = "Fala com o control node em {0}.",
        ["status.cluster.unreachable"] =
            "NÃO alcança o control node em {0}. As sessões abrem sem impressora, e licença e segundo fator caem na porta de serviço.",
        ["status.cluster.noContactYet"] = "Ainda não houve contato com o control node em {0}.",
        ["status.cluster.serving"] = "Atendendo {0} host(s) de acesso, com {1} assento(s) em uso no cluster.",
        ["status.engine"] = "Motor RDP",
        ["status.engine.healthy"] = "Disponível",
        ["status.engine.unhealthy"] = "Indisponível",
        ["status.engine.endpoint"] = "Endereço",
        ["status.engine.protocol"] = "Versão do protocolo",
        ["status.engine.parameters"] = "Parâmetros aceitos",
        ["status.engine.checkedAt"] = "Verificado em",
        ["status.engine.elapsed"] = "Tempo de resposta",
        ["status.engine.detail"] = "Detalhe",
        ["status.sessions"] = "Sessões em curso",
        ["status.resources"] = "Recursos publicados",

        ["certificate.subject"] = "Sujeito",
        ["certificate.issuer"] = "Emissor",
        ["certificate.thumbprint"] = "Impressão digital",
        ["certificate.validFrom"] = "Válido de",
        ["certificate.validUntil"] = "Válido até",
        ["certificate.selfSigned"] = "Autoassinado pelo produto",
        ["certificate.import"] = "Importar PFX…",
        ["certificate.importTitle"] = "Escolha o certificado",
        ["certificate.importFilter"] = "Certificado com chave privada (*.pfx;*.p12)|*.pfx;*.p12",
        ["certificate.imported"] = "Certificado importado. Passa a valer na próxima conexão.",
        ["certificate.selfSignedWarning"] =
            "Este certificado é autoassinado, e por isso todo navegador vai avisar sobre ele no primeiro acesso. Importe um certificado assinado para eliminar o aviso.",
        ["certificate.generate"] = "Gerar autoassinado",
        ["certificate.generated"] = "Certificado autoassinado gerado. Passa a valer na próxima conexão.",
        ["certificate.generateConfirm"] =
            "Gerar um certificado autoassinado novo substitui o certificado em uso. A impressão digital muda, e quem já tinha aceitado o anterior no navegador vai ver o aviso outra vez. Continuar?",
        ["certificate.store"] = "Usar do repositório da máquina",
        ["certificate.storeEmpty"] = "Nenhum certificado no repositório pessoal do computador.",
        ["certificate.storeApplied"] =
            "Certificado do repositório da máquina em uso. Passa a valer na próxima conexão.",
        ["certificate.storeUnusable"] = "Não utilizável",
        ["certificate.storeReferenceWarning"] =
            "O produto guarda uma referência a este certificado, não uma cópia — é o que permite usar certificado com chave não exportável. Se ele for removido do repositório da máquina, o portal fica sem certificado.",
        ["certificate.use"] = "Usar este",

        ["licensing.renewNow"] = "Renovar agora",
        ["licensing.state"] = "Estado",
        ["licensing.admits"] = "Admite sessão nova",
        ["licensing.admits.yes"] = "Sim",
        ["licensing.admits.no"] = "Não",
        ["licensing.allocatedSeats"] = "Assentos alocados",
        ["licensing.effectiveTime"] = "Instante do veredito",
        ["licensing.continuity"] = "Continuidade do relógio",
        ["licensing.environment"] = "Ambiente",
        ["licensing.installationId"] = "Identificador da instalação",
        ["licensing.managerReason"] = "Motivo do manager",
        ["licensing.continuityWarning"] =
            "O relógio desta máquina está atrás da última marca conhecida. Enquanto isso durar, a instalação entra no máximo em \"Em carência\" e tenta renovar online — mesmo que o prazo do lease ainda não tenha vencido.",
        ["licensing.clusterNotice"] =
            "A licença deste host é controlada pelo nó de controle, em {0}. \"Não ativado\" aqui é o estado esperado: um host de acesso não tem licença própria — ele pede admissão ao nó de controle a cada sessão. Ative o cluster no console do nó de controle, e não aqui.",
        ["licensing.clusterNoticeNoAddress"] =
            "A licença deste host é controlada pelo nó de controle. \"Não ativado\" aqui é o estado esperado: um host de acesso não tem licença própria — ele pede admissão ao nó de controle a cada sessão. Ative o cluster no console do nó de controle, e não aqui.",
        ["licensing.controlNodeNotice"] =
            "Esta é a licença do cluster inteiro. Os hosts de acesso não ativam: eles pedem admissão a este nó, e os assentos abaixo valem para todos juntos.",
        ["licensing.renewed"] = "Renovação tentada agora. Veja o estado abaixo para o resultado.",
        ["licensing.notDueYet"] =
            "Ainda não é hora de renovar — o agendamento automático ainda não venceu, então nada foi tentado pela rede.",
        ["licensing.activate"] = "Ativar esta instalação",
        ["licensing.activateHint"] =
            "Cole o código de ativação recebido. Ele identifica a assinatura e é consumido uma vez: a instalação passa a ter identidade própria, e repetir o mesmo código nesta mesma instalação apenas renova o lease.",
        ["licensing.activateButton"] = "Ativar",
        ["licensing.activated"] = "Instalação ativada. O estado abaixo já reflete o lease recebido.",
        ["licensing.activationRefused"] =
            "A ativação foi recusada. O motivo do manager aparece abaixo — código inválido, expirado, cancelado ou já consumido são os casos comuns.",
        ["licensing.state.NotActivated"] = "Não ativado",
        ["licensing.state.Active"] = "Ativo",
        ["licensing.state.Degraded"] = "Em carência",
        ["licensing.state.Expired"] = "Expirado",
        ["licensing.state.Suspended"] = "Suspenso",
        ["licensing.state.Revoked"] = "Revogado",
        ["licensing.state.Deactivated"] = "Desativado",
        ["licensing.state.UpdateRequired"] = "Atualização necessária",
        ["licensing.continuity.Anchored"] = "Confirmada pelo manager",
        ["licensing.continuity.Plausible"] = "Plausível, sem confirmação recente",
        ["licensing.continuity.Broken"] = "Quebrada — relógio retrocedeu",

        ["audit.occurredAt"] = "Quando",
        ["audit.operation"] = "Operação",
        ["audit.outcome"] = "Resultado",
        ["audit.actor"] = "Quem",
        ["audit.target"] = "Alvo",
        ["audit.detail"] = "Detalhe",
        ["audit.outcome.Succeeded"] = "Feita",
        ["audit.outcome.Refused"] = "Recusada",
        ["audit.outcome.Failed"] = "Falhou",
        ["audit.empty"] = "Nenhuma alteração administrativa registrada ainda. Só alterações entram na trilha; consultas, não.",
        ["audit.scope"] =
            "A trilha registra alterações administrativas desta instalação, com quem pediu e o que aconteceu — inclusive as recusadas. Nenhum segredo é guardado aqui.",

        ["branding.scope"] =
            "Personaliza a tela de login do portal. O padrão é a identidade do BelteRia; o que você definir aqui aparece por cima dela. Para ver o resultado, abra o portal no navegador — o console não desenha a tela de login.",
        ["branding.colors"] = "Cores",
        ["branding.primary"] = "Primária (botão e título)",
        ["branding.accent"] = "Destaque (foco e atividade)",
        ["branding.background"] = "Fundo da tela",
        ["branding.colorHint"] =
            "No formato #RRGGBB. O texto sobre a cor primária é escolhido pelo produto, claro ou escuro, conforme a cor — para não existir botão ilegível.",
        ["branding.images"] = "Imagens",
        ["branding.logo"] = "Logotipo",
        ["branding.backgroundImage"] = "Imagem de fundo",
        ["branding.upload"] = "Enviar…",
        ["branding.pickTitle"] = "Escolha a imagem",
        ["branding.pickFilter"] = "Imagem (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        ["branding.usingProduct"] = "Usando o padrão do produto",
        ["branding.assetDescription"] = "{0}×{1}, {2} KB, enviada em {3}",
        ["branding.imageHint"] =
            "PNG ou JPEG, até 4 MB. O produto recodifica a imagem antes de guardá-la, então o que o portal serve é sempre PNG. SVG não é aceito, porque pode carregar script.",
        ["branding.saved"] = "Cores gravadas. Recarregue o portal para ver.",
        ["branding.textsSaved"] = "Textos gravados. Recarregue o portal para ver.",
        ["branding.uploaded"] = "Imagem enviada. Recarregue o portal para ver.",
        ["branding.cleared"] = "Imagem removida. O portal volta ao padrão para ela.",
        ["branding.reset"] = "Personalização removida. O portal está com a identidade do produto.",
        ["branding.restore"] = "Restaurar padrão do produto",
        ["branding.resetConfirm"] =
            "Restaurar o padrão apaga as cores escolhidas e as imagens enviadas. O produto não guarda cópia delas — refazer exige ter os arquivos originais em mãos. Continuar?",
        ["branding.isDefault"] = "Esta instalação está com a identidade do produto.",
        ["branding.favicon"] = "Ícone da aba",
        ["branding.texts"] = "Textos da tela de login",
        ["branding.textsHint"] =
            "Campo vazio usa o texto do produto, no idioma de quem acessa. Preencher congela aquele texto: correções de tradução do produto deixam de chegar nele.",
        ["branding.customerName"] = "Nome exibido",
        ["branding.pageTitle"] = "Título da aba",
        ["branding.welcome"] = "Boas-vindas",
        ["branding.legal"] = "Aviso legal",
        ["branding.support"] = "Suporte",
        ["branding.footer"] = "Rodapé",
        ["branding.showDomain"] = "Mostrar o campo de domínio na tela de login",
        ["branding.languages"] = "Idiomas",
        ["branding.languagesHint"] =
            "Desmarcar todos equivale a marcar todos. Com um só idioma oferecido, o botão de troca desaparece do portal.",
        ["branding.defaultLanguage"] = "Idioma inicial",
        ["branding.defaultLanguageHint"] =
            "Código do idioma — pt, en ou es. Vazio deixa o navegador decidir. Vale só para quem ainda não escolheu: preferência salva no navegador vence.",

        ["resources.name"] = "Nome",
        ["resources.kind"] = "Tipo",
        ["resources.kind.desktop"] = "Área de trabalho",
        ["resources.kind.application"] = "Aplicativo",
        ["resources.initialProgram"] = "Programa inicial",
        ["resources.startMaximized"] = "Abrir maximizado",
        ["resources.startMaximized.column"] = "Maximizado",
        ["resources.startMaximized.hint"] =
            "Pede ao Windows que a janela do aplicativo abra maximizada. É um pedido: aplicativos comuns atendem, alguns ignoram, e janela de tamanho fixo não maximiza. Só tem efeito com o agente de sessão ligado no serviço.",
        ["resources.enabled"] = "Ativo",
        ["resources.createdAt"] = "Publicado em",
        ["resources.new"] = "Publicar recurso",
        ["resources.edit"] = "Editar",
        ["resources.grants"] = "Quem tem acesso",
        ["resources.grant.add"] = "Associar usuário ou grupo",
        ["resources.grant.name"] = "Nome do usuário ou grupo",
        ["resources.grant.resolve"] = "Conferir",
        ["resources.grant.principal"] = "Principal",
        ["resources.grant.kind"] = "Tipo",
        ["resources.grant.sid"] = "SID",
        ["resources.grant.grantedAt"] = "Associado em",
        ["resources.grant.empty"] = "Ninguém. Enquanto não houver associação, este recurso não aparece para usuário algum.",
        ["resources.grant.firstLogon"] =
            "{0} nunca entrou neste servidor. A associação foi gravada, mas o aplicativo publicado só vai abrir depois que este usuário fizer uma vez um logon RDP comum, de área de trabalho — é esse logon que cria o perfil dele no Windows. Até lá, a primeira tentativa pelo portal é recusada.",
        ["resources.deleteConfirm"] = "Remover este recurso apaga também as associações dele. Quem tem acesso hoje perde o acesso.",
        ["resources.revokeConfirm"] = "Remover o acesso deste principal a este recurso?",

        ["principal.kind.User"] = "Usuário",
        ["principal.kind.Group"] = "Grupo",
        ["principal.kind.WellKnownGroup"] = "Grupo interno do sistema",
        ["principal.kind.Computer"] = "Computador",
        ["principal.kind.Other"] = "Outro",
        ["principal.groupWarning"] = "É um grupo. Associar dá acesso a todos os membros dele, hoje e no futuro.",
        ["principal.notUsable"] = "Este principal não serve para autorizar acesso.",

        ["sessions.account"] = "Quem",
        ["sessions.resource"] = "Recurso",
        ["sessions.since"] = "Desde",
        ["sessions.from"] = "Origem",
        ["sessions.grantedBy"] = "Autorizado pelo SID",
        ["sessions.node"] = "Nó",
        ["sessions.remoteNotice"] =
            "As sessões dos outros nós vêm do relatório periódico deles, e atrasam até 30 segundos: uma que acabou de abrir aparece no relatório seguinte. Elas não podem ser desconectadas nem encerradas daqui — os nós de acesso perguntam a este, e não o contrário. Use o console do nó em que a sessão está.",
        ["sessions.connectionId"] = "Conexão",
        ["sessions.disconnect"] = "Desconectar",
        ["sessions.end"] = "Encerrar sessão",
        ["sessions.empty"] = "Nenhuma sessão em curso.",
        ["sessions.disconnectConfirm"] =
            "Desconectar tira a pessoa do acesso pelo navegador, sem aviso prévio para ela. Os programas dela continuam abertos no servidor, e ao entrar de novo ela volta ao trabalho como estava.",
        ["sessions.endConfirm"] =
            "Encerrar fecha os programas da pessoa e descarrega o perfil dela, sem aviso prévio e sem como desfazer. O que não estiver salvo se perde.",

        ["printAgents.scope"] =
            "Computadores com o Cliente de Impressão inscrito nesta instalação. Um computador inscrito publica as impressoras dele na sessão de quem acessa, e o documento vai direto para a fila — sem passar pelo navegador. Quem não tem o cliente continua recebendo o PDF pelo painel, como sempre.",
        ["printAgents.issueCode"] = "Gerar código de inscrição",
        ["printAgents.issueHint"] =
            "Cada computador é inscrito uma vez. Gere um código e informe-o a quem está na máquina — o cliente pede o código na bandeja, ao lado do relógio.",
        ["printAgents.codeHint"] =
            "Vale por {0} minutos e serve para uma máquina só. O código aparece aqui uma única vez: não há como consultá-lo depois, e quem perder esta tela gera outro.",
        ["printAgents.machine"] = "Computador",
        ["printAgents.state"] = "Situação",
        ["printAgents.printers"] = "Impressoras",
        ["printAgents.lastSeen"] = "Última conexão",
        ["printAgents.enrolledAt"] = "Inscrito em",
        ["printAgents.enrolledBy"] = "Inscrito pelo SID",
        ["printAgents.state.connected"] = "Conectado",
        ["printAgents.state.offline"] = "Desconectado",
        ["printAgents.state.neverConnected"] = "Nunca conectou",
        ["printAgents.state.revoked"] = "Revogado",
        ["printAgents.empty"] =
            "Nenhum computador foi inscrito. Sem inscrição, a impressão continua caindo no painel do navegador — que é como o produto sempre funcionou.",
        ["printAgents.revoke"] = "Revogar",
        ["printAgents.revokeConfirm"] =
            "Revogar tira as impressoras de \"{0}\" do ar imediatamente, inclusive das sessões abertas, e não tem desfazer: para voltar, aquele computador precisa de um código de inscrição novo.",
        ["printAgents.revoked"] = "O computador foi revogado e a conexão dele foi encerrada.",

        ["error.unreachable"] = "O serviço BelteRia não respondeu. Verifique se ele está em execução.",
        ["error.denied"] =
            "Esta conta não tem permissão para administrar o produto. É necessário pertencer ao grupo \"BelteRia Admins\", aos administradores da máquina ou aos administradores do domínio. Quem acabou de entrar no grupo precisa sair e entrar de novo no Windows.",
        ["error.protocol"] = "O serviço respondeu de forma inesperada. Console e serviço podem estar em versões diferentes.",
        ["error.unexpected"] = "Algo deu errado.",
        ["error.internal-error"] = "O serviço falhou ao atender o pedido. O motivo está no Visualizador de Eventos, em Aplicativo, na origem BelteRia.",
        ["error.malformed-request"] = "O serviço não entendeu o pedido.",
        ["error.unsupported-operation"] = "Esta versão do serviço não conhece essa operação. Console mais novo que o serviço.",
        ["error.certificate-rejected"] = "O certificado foi recusado.",
        ["error.second-factor-not-enrolled"] = "Essa conta não tem inscrição a remover.",
        ["error.invalid-second-factor-mode"] = "Esse valor não é uma política de segundo fator.",
        ["error.invalid-transfer-location"] = "Local de transferência desconhecido. Escolha a pasta do produto ou a pasta do usuário.",
        ["error.secret-storage-failed"] = "Falha ao guardar o segredo de forma protegida.",
        ["error.invalid-encoding"] = "O arquivo não pôde ser lido.",
        ["error.invalid-request"] = "O pedido é internamente contraditório.",
        ["error.invalid-color"] = "Cor inválida. Use o formato #RRGGBB.",
        ["error.invalid-image"] = "A imagem foi recusada.",
        ["error.invalid-asset-kind"] = "Tipo de imagem desconhecido.",
        ["error.text-too-long"] = "O texto passou do tamanho permitido.",
        ["error.unknown-language"] = "Idioma desconhecido.",
        ["error.invalid-resource-kind"] = "Tipo de recurso desconhecido.",
        ["error.resource-not-found"] = "Este recurso não existe mais. Atualize a lista.",
        ["error.principal-not-found"] = "Não existe usuário ou grupo com esse nome.",
        ["error.principal-not-usable"] = "Este principal não serve para autorizar acesso.",
        ["error.session-not-found"] = "Esta sessão já não está em curso. Atualize a lista.",
        ["error.print-agent-not-found"] = "Este Cliente de Impressão já não está inscrito. Atualize a lista.",
        ["error.activation-code-missing"] = "Informe o código de ativação.",
        ["error.initial-program-not-absolute"] = "Informe o caminho completo do programa, começando pela letra da unidade.",
        ["error.initial-program-not-found"] = "Não existe programa nesse caminho neste servidor.",
        ["error.initial-program-is-a-directory"] =
            "Esse caminho é uma pasta, não um programa. Aponte o executável dentro dela.",
        ["error.initial-program-unusable"] = "Esse caminho não é utilizável.",
        ["error.working-directory-unsupported"] = "O motor RDP não aceita diretório de trabalho para programa inicial. Publique sem ele.",
        ["error.start-maximized-unsupported-on-desktop"] =
            "A área de trabalho já ocupa a sessão inteira: não há janela a maximizar. Desmarque \"Abrir maximizado\" ou publique como aplicativo.",
        ["error.remote-logon-denied"] =
            "O Windows nega logon remoto a este usuário, e o BelteRia não passa por cima disso. Verifique \"Negar logon através dos Serviços de Área de Trabalho Remota\" na política local ou de domínio.",
        ["error.remote-logon-adjust-failed"] =
            "Não foi possível ajustar a permissão de logon remoto no Windows. A associação não foi criada.",
    };

    /// <summary>
    /// English is the fallback for every lookup, whatever the current language. A key defined only
    /// in Portuguese therefore shows as the raw key to an operator reading English. The same key
    /// defined only here shows English text inside the Portuguese screen. The same ordinal-key,
    /// duplicate-key and placeholder rules as the Portuguese table apply.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["app.title"] = "BelteRia — Management console",
        ["language.switch"] = "Português",

        ["nav.status"] = "Status",
        ["nav.resources"] = "Published resources",
        ["nav.sessions"] = "Active sessions",
        ["nav.certificate"] = "HTTPS certificate",
        ["nav.licensing"] = "Licensing",
        ["nav.printAgents"] = "Print clients",
        ["nav.audit"] = "Audit",
        ["nav.transfer"] = "File transfer",
        ["transfer.scope"] =
            "File transfer between the browser and the server, through the portal. The change applies to sessions started after it; sessions already open carry on as they were.",
        ["transfer.enabled"] = "Allow file transfer",
        ["transfer.limits"] =
            "Limits on this installation: {0} MB per file, {1} MB per session, {2} files per session. They come from appsettings and are not changed here.",
        ["transfer.location"] = "Where the files live",
        ["transfer.location.product"] = "In a product folder, deleted when the session ends",
        ["transfer.location.profile"] = "In the user's own folder, which outlives the session",
        ["transfer.location.product.hint"] =
            "The file does not survive the session: whoever leaves loses what they sent. Isolation between users is a permission the product applies to the folder.",
        ["transfer.location.profile.hint"] =
            "The file lives in the user's profile, in a folder named \"BelteRia\", and is still there next session. The product never deletes it — deleting it would destroy the user's own files. Isolation becomes the profile's own, which Windows already guarantees.",
        ["transfer.directions"] = "Allowed directions",
        ["transfer.allowUpload"] = "Send files from the browser to the server",
        ["transfer.allowDownload"] = "Download files from the server to the browser",
        ["transfer.directions.hint"] =
            "The two carry different risk: sending brings a file from outside into the server, downloading is data leaving it.",
        ["transfer.saved"] = "Settings saved. They apply to sessions started from now on.",
        ["nav.branding"] = "Branding",
        ["nav.secondFactor"] = "Second factor",

        ["secondFactor.scope"] = "Two-step verification for WEB access.",
        ["secondFactor.mode"] = "When the second factor is asked for",
        ["secondFactor.mode.disabled"] = "Disabled",
        ["secondFactor.mode.optional"] = "Optional",
        ["secondFactor.mode.required"] = "Required",
        ["secondFactor.enrolled"] = "Enrolled accounts",
        ["secondFactor.enrolled.empty"] = "No account has enrolled yet.",
        ["secondFactor.column.account"] = "Account",
        ["secondFactor.column.enrolled"] = "Enrolled on",
        ["secondFactor.column.lastUsed"] = "Last used",
        ["secondFactor.remove"] = "Remove enrolment",
        ["secondFactor.remove.hint"] =
            "This is the way out for someone who lost their phone, and it exists only here: the portal lets nobody remove their own enrolment, because whoever lost the app cannot prove who they are. Once removed, the account signs in with the password alone until it enrols again.",
        ["secondFactor.remove.confirm"] =
            "Remove the enrolment of {0}? From now on that account signs in to the portal with the password alone, until it enrols again.",
        ["secondFactor.removed"] = "Enrolment removed.",
        ["secondFactor.saved"] = "Policy saved. It applies from the next sign-in.",

        ["common.refresh"] = "Refresh",
        ["common.working"] = "Talking to the service…",
        ["common.save"] = "Save",
        ["common.cancel"] = "Cancel",
        ["common.remove"] = "Remove",
        ["common.close"] = "Close",
        ["common.yes"] = "Yes",
        ["common.no"] = "No",
        ["common.none"] = "none",
        ["common.never"] = "never",

        ["status.service"] = "Service",
        ["status.service.version"] = "BelteRia version",
        ["status.service.startedAt"] = "Up since",
        ["status.cluster"] = "Cluster mode",
        ["status.cluster.standalone"] = "Standalone installation",
        ["status.cluster.accessNode"] = "Access node",
        ["status.cluster.controlNode"] = "Control node",
        ["status.cluster.reachable"] = "Talking to the control node at {0}.",
        ["status.cluster.unreachable"] =
            "CANNOT reach the control node at {0}. Sessions open without printers, and licence and second factor fall to the service door.",
        ["status.cluster.noContactYet"] = "No contact with the control node at {0} yet.",
        ["status.cluster.serving"] = "Serving {0} access node(s), with {1} cluster seat(s) in use.",
        ["status.engine"] = "RDP engine",
        ["status.engine.healthy"] = "Available",
        ["status.engine.unhealthy"] = "Unavailable",
        ["status.engine.endpoint"] = "Address",
        ["status.engine.protocol"] = "Protocol version",
        ["status.engine.parameters"] = "Accepted parameters",
        ["status.engine.checkedAt"] = "Checked at",
        ["status.engine.elapsed"] = "Response time",
        ["status.engine.detail"] = "Detail",
        ["status.sessions"] = "Sessions in progress",
        ["status.resources"] = "Published resources",

        ["certificate.subject"] = "Subject",
        ["certificate.issuer"] = "Issuer",
        ["certificate.thumbprint"] = "Thumbprint",
        ["certificate.validFrom"] = "Valid from",
        ["certificate.validUntil"] = "Valid until",
        ["certificate.selfSigned"] = "Self-signed by the product",
        ["certificate.import"] = "Import PFX…",
        ["certificate.importTitle"] = "Choose the certificate",
        ["certificate.importFilter"] = "Certificate with private key (*.pfx;*.p12)|*.pfx;*.p12",
        ["certificate.imported"] = "Certificate imported. It takes effect on the next connection.",
        ["certificate.selfSignedWarning"] =
            "This certificate is self-signed, so every browser will warn about it on first visit. Import a signed certificate to remove the warning.",
        ["certificate.generate"] = "Generate self-signed",
        ["certificate.generated"] = "Self-signed certificate generated. It takes effect on the next connection.",
        ["certificate.generateConfirm"] =
            "Generating a new self-signed certificate replaces the one in use. The thumbprint changes, and anyone who had already accepted the previous one will see the warning again. Continue?",
        ["certificate.store"] = "Use one from the machine store",
        ["certificate.storeEmpty"] = "No certificate in the computer's personal store.",
        ["certificate.storeApplied"] =
            "Now serving a certificate from the machine store. It takes effect on the next connection.",
        ["certificate.storeUnusable"] = "Not usable",
        ["certificate.storeReferenceWarning"] =
            "The product stores a reference to this certificate, not a copy — that is what allows using a certificate whose key cannot be exported. If it is removed from the machine store, the portal is left without a certificate.",
        ["certificate.use"] = "Use this one",

        ["licensing.renewNow"] = "Renew now",
        ["licensing.state"] = "State",
        ["licensing.admits"] = "Admits new sessions",
        ["licensing.admits.yes"] = "Yes",
        ["licensing.admits.no"] = "No",
        ["licensing.allocatedSeats"] = "Allocated seats",
        ["licensing.effectiveTime"] = "Verdict instant",
        ["licensing.continuity"] = "Clock continuity",
        ["licensing.environment"] = "Environment",
        ["licensing.installationId"] = "Installation identifier",
        ["licensing.managerReason"] = "Manager reason",
        ["licensing.continuityWarning"] =
            "This machine's clock is behind the last known mark. While this lasts, the installation is capped at \"Degraded\" and tries to renew online -- even if the lease's own deadline has not passed yet.",
        ["licensing.clusterNotice"] =
            "This host's licence is held by the control node, at {0}. \"Not activated\" here is the expected state: an access node has no licence of its own -- it asks the control node to admit every session. Activate the cluster on the control node's console, not here.",
        ["licensing.clusterNoticeNoAddress"] =
            "This host's licence is held by the control node. \"Not activated\" here is the expected state: an access node has no licence of its own -- it asks the control node to admit every session. Activate the cluster on the control node's console, not here.",
        ["licensing.controlNodeNotice"] =
            "This is the licence for the whole cluster. Access nodes do not activate: they ask this node to admit their sessions, and the seats below are shared by all of them.",
        ["licensing.renewed"] = "Renewal attempted just now. See the state below for the result.",
        ["licensing.notDueYet"] =
            "Not due yet -- the automatic schedule has not come up, so nothing was attempted over the network.",
        ["licensing.activate"] = "Activate this installation",
        ["licensing.activateHint"] =
            "Paste the activation code you were given. It identifies the subscription and is consumed once: the installation gets an identity of its own, and repeating the same code on this same installation only renews the lease.",
        ["licensing.activateButton"] = "Activate",
        ["licensing.activated"] = "Installation activated. The state below already reflects the lease received.",
        ["licensing.activationRefused"] =
            "The activation was refused. The manager's reason appears below -- an invalid, expired, cancelled or already consumed code are the common cases.",
        ["licensing.state.NotActivated"] = "Not activated",
        ["licensing.state.Active"] = "Active",
        ["licensing.state.Degraded"] = "Degraded",
        ["licensing.state.Expired"] = "Expired",
        ["licensing.state.Suspended"] = "Suspended",
        ["licensing.state.Revoked"] = "Revoked",
        ["licensing.state.Deactivated"] = "Deactivated",
        ["licensing.state.UpdateRequired"] = "Update required",
        ["licensing.continuity.Anchored"] = "Confirmed by the manager",
        ["licensing.continuity.Plausible"] = "Plausible, no recent confirmation",
        ["licensing.continuity.Broken"] = "Broken -- clock went backwards",

        ["audit.occurredAt"] = "When",
        ["audit.operation"] = "Operation",
        ["audit.outcome"] = "Outcome",
        ["audit.actor"] = "Who",
        ["audit.target"] = "Target",
        ["audit.detail"] = "Detail",
        ["audit.outcome.Succeeded"] = "Done",
        ["audit.outcome.Refused"] = "Refused",
        ["audit.outcome.Failed"] = "Failed",
        ["audit.empty"] = "No administrative change recorded yet. Only changes enter the trail; lookups do not.",
        ["audit.scope"] =
            "The trail records administrative changes on this installation, with who asked and what happened — refusals included. No secret is kept here.",

        ["branding.scope"] =
            "Customises the portal's login screen. The default is the BelteRia identity; what you set here goes on top of it. To see the result, open the portal in a browser — the console does not draw the login screen.",
        ["branding.colors"] = "Colours",
        ["branding.primary"] = "Primary (button and heading)",
        ["branding.accent"] = "Accent (focus and activity)",
        ["branding.background"] = "Screen background",
        ["branding.colorHint"] =
            "In #RRGGBB form. The text over the primary colour is chosen by the product, light or dark according to the colour, so that no button ends up unreadable.",
        ["branding.images"] = "Images",
        ["branding.logo"] = "Logo",
        ["branding.backgroundImage"] = "Background image",
        ["branding.upload"] = "Upload…",
        ["branding.pickTitle"] = "Choose the image",
        ["branding.pickFilter"] = "Image (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        ["branding.usingProduct"] = "Using the product default",
        ["branding.assetDescription"] = "{0}×{1}, {2} KB, uploaded {3}",
        ["branding.imageHint"] =
            "PNG or JPEG, up to 4 MB. The product re-encodes the image before storing it, so what the portal serves is always PNG. SVG is not accepted, because it can carry script.",
        ["branding.saved"] = "Colours saved. Reload the portal to see them.",
        ["branding.textsSaved"] = "Texts saved. Reload the portal to see them.",
        ["branding.uploaded"] = "Image uploaded. Reload the portal to see it.",
        ["branding.cleared"] = "Image removed. The portal falls back to the default for it.",
        ["branding.reset"] = "Customisation removed. The portal is on the product identity.",
        ["branding.restore"] = "Restore the product default",
        ["branding.resetConfirm"] =
            "Restoring the default erases the chosen colours and the uploaded images. The product keeps no copy of them — redoing it means having the original files at hand. Continue?",
        ["branding.isDefault"] = "This installation is on the product identity.",
        ["branding.favicon"] = "Tab icon",
        ["branding.texts"] = "Login screen texts",
        ["branding.textsHint"] =
            "An empty field uses the product's text, in the visitor's language. Filling it in freezes that text: the product's translation fixes stop reaching it.",
        ["branding.customerName"] = "Displayed name",
        ["branding.pageTitle"] = "Tab title",
        ["branding.welcome"] = "Welcome",
        ["branding.legal"] = "Legal notice",
        ["branding.support"] = "Support",
        ["branding.footer"] = "Footer",
        ["branding.showDomain"] = "Show the domain field on the login screen",
        ["branding.languages"] = "Languages",
        ["branding.languagesHint"] =
            "Clearing all is the same as ticking all. With a single language offered, the switch button disappears from the portal.",
        ["branding.defaultLanguage"] = "Initial language",
        ["branding.defaultLanguageHint"] =
            "Language code — pt, en or es. Empty lets the browser decide. It only applies to visitors who have not chosen yet: a preference saved in the browser wins.",

        ["resources.name"] = "Name",
        ["resources.kind"] = "Kind",
        ["resources.kind.desktop"] = "Desktop",
        ["resources.kind.application"] = "Application",
        ["resources.initialProgram"] = "Initial program",
        ["resources.startMaximized"] = "Start maximized",
        ["resources.startMaximized.column"] = "Maximized",
        ["resources.startMaximized.hint"] =
            "Asks Windows to open the application window maximized. It is a request: most applications honour it, some ignore it, and a fixed-size window cannot maximize. It only takes effect with the session agent enabled in the service.",
        ["resources.enabled"] = "Enabled",
        ["resources.createdAt"] = "Published at",
        ["resources.new"] = "Publish resource",
        ["resources.edit"] = "Edit",
        ["resources.grants"] = "Who has access",
        ["resources.grant.add"] = "Grant a user or group",
        ["resources.grant.name"] = "User or group name",
        ["resources.grant.resolve"] = "Check",
        ["resources.grant.principal"] = "Principal",
        ["resources.grant.kind"] = "Kind",
        ["resources.grant.sid"] = "SID",
        ["resources.grant.grantedAt"] = "Granted at",
        ["resources.grant.empty"] = "Nobody. Until someone is granted access, this resource appears for no user at all.",
        ["resources.grant.firstLogon"] =
            "{0} has never signed in to this server. The grant was saved, but the published application will only open after this user signs in once over plain RDP, on a desktop — that logon is what creates their Windows profile. Until then the first attempt through the portal is refused.",
        ["resources.deleteConfirm"] = "Removing this resource also deletes its grants. Whoever has access today loses it.",
        ["resources.revokeConfirm"] = "Remove this principal's access to this resource?",

        ["principal.kind.User"] = "User",
        ["principal.kind.Group"] = "Group",
        ["principal.kind.WellKnownGroup"] = "Built-in system group",
        ["principal.kind.Computer"] = "Computer",
        ["principal.kind.Other"] = "Other",
        ["principal.groupWarning"] = "This is a group. Granting it gives access to every member, now and in the future.",
        ["principal.notUsable"] = "This principal cannot be granted access.",

        ["sessions.account"] = "Who",
        ["sessions.resource"] = "Resource",
        ["sessions.since"] = "Since",
        ["sessions.from"] = "From",
        ["sessions.grantedBy"] = "Authorized by SID",
        ["sessions.node"] = "Node",
        ["sessions.remoteNotice"] =
            "Sessions on other nodes come from their periodic report and lag by up to 30 seconds: one that just opened shows up on the next report. They cannot be disconnected or ended from here -- access nodes ask this node, not the other way round. Use the console of the node the session is on.",
        ["sessions.connectionId"] = "Connection",
        ["sessions.disconnect"] = "Disconnect",
        ["sessions.end"] = "End session",
        ["sessions.empty"] = "No session in progress.",
        ["sessions.disconnectConfirm"] =
            "Disconnecting cuts the person off from the browser, with no warning to them. Their programs stay open on the server, and logging in again brings their work back as it was.",
        ["sessions.endConfirm"] =
            "Ending closes the person's programs and unloads their profile, with no warning and no way back. Anything unsaved is lost.",

        ["printAgents.scope"] =
            "Computers with the Print Client enrolled in this installation. An enrolled computer publishes its printers into the session, and the document goes straight to the queue — it never reaches the browser. Whoever has no client keeps receiving the PDF through the panel, as always.",
        ["printAgents.issueCode"] = "Issue enrollment code",
        ["printAgents.issueHint"] =
            "Each computer is enrolled once. Issue a code and give it to whoever is at the machine — the client asks for the code from the tray, next to the clock.",
        ["printAgents.codeHint"] =
            "Valid for {0} minutes, and for one machine only. The code is shown here once: it cannot be read back, and losing this screen means issuing another one.",
        ["printAgents.machine"] = "Computer",
        ["printAgents.state"] = "State",
        ["printAgents.printers"] = "Printers",
        ["printAgents.lastSeen"] = "Last connection",
        ["printAgents.enrolledAt"] = "Enrolled on",
        ["printAgents.enrolledBy"] = "Enrolled by SID",
        ["printAgents.state.connected"] = "Connected",
        ["printAgents.state.offline"] = "Disconnected",
        ["printAgents.state.neverConnected"] = "Never connected",
        ["printAgents.state.revoked"] = "Revoked",
        ["printAgents.empty"] =
            "No computer has been enrolled. Without enrollment, printing keeps landing in the browser panel — which is how the product has always worked.",
        ["printAgents.revoke"] = "Revoke",
        ["printAgents.revokeConfirm"] =
            "Revoking takes the printers of \"{0}\" out immediately, open sessions included, and cannot be undone: that computer needs a new enrollment code to come back.",
        ["printAgents.revoked"] = "The computer was revoked and its connection was closed.",

        ["error.unreachable"] = "The BelteRia service did not answer. Check that it is running.",
        ["error.denied"] =
            "This account may not administer the product. Membership of \"BelteRia Admins\", of the machine's administrators or of the domain administrators is required. Whoever has just been added to the group must sign out of Windows and back in.",
        ["error.protocol"] = "The service answered unexpectedly. The console and the service may be different versions.",
        ["error.unexpected"] = "Something went wrong.",
        ["error.internal-error"] = "The service failed to handle the request. The reason is in Event Viewer, under Application, source BelteRia.",
        ["error.malformed-request"] = "The service did not understand the request.",
        ["error.unsupported-operation"] = "This version of the service does not know that operation. The console is newer than the service.",
        ["error.certificate-rejected"] = "The certificate was refused.",
        ["error.second-factor-not-enrolled"] = "That account has no enrolment to remove.",
        ["error.invalid-second-factor-mode"] = "That value is not a second factor policy.",
        ["error.invalid-transfer-location"] = "Unknown transfer location. Choose the product folder or the user folder.",
        ["error.secret-storage-failed"] = "Could not store the secret protected.",
        ["error.invalid-encoding"] = "The file could not be read.",
        ["error.invalid-request"] = "The request is internally contradictory.",
        ["error.invalid-color"] = "Invalid colour. Use the #RRGGBB form.",
        ["error.invalid-image"] = "The image was refused.",
        ["error.invalid-asset-kind"] = "Unknown image kind.",
        ["error.text-too-long"] = "The text is over the allowed length.",
        ["error.unknown-language"] = "Unknown language.",
        ["error.invalid-resource-kind"] = "Unknown resource kind.",
        ["error.resource-not-found"] = "That resource no longer exists. Refresh the list.",
        ["error.principal-not-found"] = "No user or group has that name.",
        ["error.principal-not-usable"] = "This principal cannot be granted access.",
        ["error.session-not-found"] = "That session is no longer in progress. Refresh the list.",
        ["error.print-agent-not-found"] = "That print client is no longer enrolled. Refresh the list.",
        ["error.activation-code-missing"] = "Enter the activation code.",
        ["error.initial-program-not-absolute"] = "Give the program's full path, starting from the drive letter.",
        ["error.initial-program-not-found"] = "No program exists at that path on this server.",
        ["error.initial-program-is-a-directory"] =
            "That path is a folder, not a program. Point at the executable inside it.",
        ["error.initial-program-unusable"] = "That path is not usable.",
        ["error.working-directory-unsupported"] = "The RDP engine takes no working directory for an initial program. Publish without one.",
        ["error.start-maximized-unsupported-on-desktop"] =
            "A desktop already fills the session, so there is no window to maximize. Clear \"Start maximized\" or publish it as an application.",
        ["error.remote-logon-denied"] =
            "Windows denies remote logon to this account, and BelteRia does not override that. Check \"Deny log on through Remote Desktop Services\" in the local or domain policy.",
        ["error.remote-logon-adjust-failed"] =
            "The Windows remote logon permission could not be adjusted. The grant was not created.",
    };

    /// <summary>
    /// The sender is always null and the args always EventArgs.Empty. A handler learns nothing from
    /// them and must re-read Current or call Get again. Because the event is static, every
    /// subscriber stays reachable for the life of the process until it unsubscribes. A window that
    /// subscribes and never unsubscribes is kept alive after it closes.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Changing the language only swaps which table Get reads. Text already on screen changes only
    /// where a LanguageChanged handler fetches it again.
    /// </summary>
    public static ConsoleLanguage Current
    {
        // Returns the language that Detect picked when the class was first touched, unless a
        // setter call with a different value has replaced it since. Reading it raises no event and
        // changes nothing. Get reads the same field directly rather than through this getter, so
        // both always agree.
        get => current;
        // The event is raised synchronously on the thread that sets the value, with no dispatcher
        // marshalling. Handlers that touch WPF elements only work if the setter is called from the
        // UI thread.
        set
        {
            // Assigning the language already in use is a no-op, so no subscriber redraws for
            // nothing and a handler that sets Current again cannot loop.
            if (current == value)
            {
                // For example, with English in effect, setting English stops here, while setting
                // Portuguese goes on to store the value and notify. The test compares enum values
                // only. So an integer cast to ConsoleLanguage that differs from the current value
                // is stored and announced like a real language, and Get then serves it the English
                // table. Toggle never takes this branch, because the value it assigns always
                // differs from the current one.
                return;
            }

            // The field must be assigned before the event is raised. Handlers call Get, and with
            // the order swapped they would re-read the old language's texts.
            current = value;
            // If a handler throws, the exception leaves this setter with the new language already
            // in place, and handlers later in the invocation list do not run. With no subscribers,
            // the null-conditional makes this a no-op.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Keys of one language, in no particular order. Lets a parity test check that
    /// English tracks Portuguese key for key.
    /// </summary>
    internal static IReadOnlyCollection<string> PortugueseKeys => Portuguese.Keys;

    /// <summary>
    /// Both properties expose the dictionaries' live key views, not copies. A parity check compares
    /// the two sets; the order is not meaningful.
    /// </summary>
    internal static IReadOnlyCollection<string> EnglishKeys => English.Keys;

    /// <summary>
    /// The text for a key, in the current language.
    ///
    /// A key missing from the current language falls back to English, and a key
    /// missing there too comes back as the key itself. A key in place of its word is
    /// a visible defect rather than a blank label.
    /// </summary>
    public static string Get(string key)
    {
        // TryGetValue throws ArgumentNullException for a null key. A null or empty key returns an
        // empty label here instead of throwing. Unlike an unknown key, it is not echoed back.
        if (string.IsNullOrEmpty(key))
        {
            // Get(null) and Get("") both return "" without reading the current language or either
            // table. By contrast, Get("x.y") for an unknown key returns "x.y". An empty key
            // therefore produces a blank label rather than a visible key, the one case where the
            // key-echo rule for missing text does not show up on screen.
            return string.Empty;
        }

        // Any language value other than Portuguese reads the English table. A ConsoleLanguage
        // value outside the two still gets complete text.
        var dictionary = current == ConsoleLanguage.Portuguese ? Portuguese : English;
        // Lookup runs in three steps: current language, then English, then the key itself. For
        // example, Get("nav.status") in Portuguese gives "Situação"; in English it gives "Status".
        // Get("nav.unknown") in either language gives "nav.unknown". When the current language is
        // already English, the second lookup repeats the same miss before returning the key, which
        // costs nothing but time.
        return dictionary.TryGetValue(key, out var text)
            ? text
            : English.TryGetValue(key, out var fallback)
                ? fallback
                : key;
    }

    /// <summary>Switches between Portuguese and English.</summary>
    public static void Toggle()
    {
        // This goes through the property, not the field, so the equality check and LanguageChanged
        // both apply. The new value always differs from the old one, so every toggle raises the
        // event. Any current value other than Portuguese toggles to Portuguese.
        Current = current == ConsoleLanguage.Portuguese ? ConsoleLanguage.English : ConsoleLanguage.Portuguese;
    }

    /// <summary>
    /// CurrentUICulture is per thread. The culture read here belongs to whichever thread first
    /// touches Strings, which normally means the UI thread of the WPF application.
    /// </summary>
    private static ConsoleLanguage Detect()
    {
        // Portuguese when the machine's interface language is Portuguese; any other
        // locale gets English.
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        // Only the two-letter language is compared, so every Portuguese region (pt-BR, pt-PT and
        // the rest) selects Portuguese. The invariant culture reports "iv" and gets English. The
        // comparison ignores case, so a differently cased code still matches.
        return culture.TwoLetterISOLanguageName.Equals("pt", StringComparison.OrdinalIgnoreCase)
            ? ConsoleLanguage.Portuguese
            : ConsoleLanguage.English;
    }
}
