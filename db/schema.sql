-- Tables of the tracking center's databases (dbBase, dbZalnoNo, dbModRas, dbIxrivex) that the
-- service reads and writes, with the columns that it uses. Dates are stored as text
-- 'yyyy-MM-dd HH:mm:ss'.

-- Logins of the client systems
CREATE TABLE tUsuarioIASWS (Usuario TEXT PRIMARY KEY, Senha TEXT, idUsuarioMR INTEGER);

-- Posts stored by the center: normal, control and imported events
CREATE TABLE tEvtPostPartition (NumSeq INTEGER PRIMARY KEY, CodMsg INTEGER, Post TEXT);
CREATE TABLE tEvtPostPartitionCtrl (NumSeq INTEGER PRIMARY KEY, CodMsg INTEGER, Post TEXT);
CREATE TABLE tEvtPostCtrlIASWS01 (NumSeq INTEGER PRIMARY KEY, CodMsg INTEGER, Post TEXT);

-- Token names of the posts: TipoToken 1 public, 0 private
CREATE TABLE tToken (idToken INTEGER PRIMARY KEY, NomeToken TEXT, TipoToken INTEGER);

-- Cities and references for the position of an event
CREATE TABLE tcidades (latitude REAL, longitude REAL, cidade TEXT, regiao TEXT);
CREATE TABLE trefer (latitude REAL, longitude REAL, nome TEXT, UF TEXT);
CREATE TABLE tRefresh (tabela TEXT PRIMARY KEY, contador INTEGER);

-- Trackers
CREATE TABLE tTransp (IdTransp INTEGER PRIMARY KEY, Transportadora TEXT);
CREATE TABLE tFrota (IdFrota INTEGER PRIMARY KEY, Nome_Frota TEXT);
CREATE TABLE tVeiculo (
    IdTerminal INTEGER PRIMARY KEY, IDTransp INTEGER, IdFrota INTEGER, DataAlteracao TEXT,
    Veiculo TEXT, Marca TEXT, Modelo TEXT, Tipo TEXT, Cor TEXT, Ano TEXT, Placas TEXT, Chassi TEXT,
    Cidade TEXT, UF TEXT, TipoComunicacao INTEGER, DadosCnx1 TEXT, Console TEXT, TipoConsole TEXT,
    Bau INTEGER, Carreta INTEGER, Portas INTEGER, BloqComb INTEGER, Sirene INTEGER, Pisca INTEGER,
    BotPanico INTEGER, Odometro INTEGER, Bateria INTEGER, Versao TEXT, Rastreador INTEGER,
    CarretaId TEXT, TravaBau INTEGER, TipoOdometro INTEGER, TipoBloqueador INTEGER, TipoTrava INTEGER,
    AlertaAudivel INTEGER, Termometro INTEGER, TipoTermometro INTEGER, OperadoraCEL TEXT,
    CentralPrincipal INTEGER, UsaFuncaoProgramavel INTEGER, BotBau INTEGER);
CREATE TABLE tVeicDPLUS (IdTerminal INTEGER PRIMARY KEY, ControlStationID TEXT, Password TEXT,
    DestinationAddress TEXT, TerminalID TEXT);
CREATE TABLE tVeicSensor (idTerminal INTEGER PRIMARY KEY, StrSensor1 TEXT, UsoSensor1 INTEGER,
    StrSensor2 TEXT, UsoSensor2 INTEGER, StrSensor3 TEXT, UsoSensor3 INTEGER, StrSensor4 TEXT, UsoSensor4 INTEGER);
CREATE TABLE tGridVeiculos (IdTerminal INTEGER PRIMARY KEY, idseq_lastcnx INTEGER, StatusBatSolar INTEGER);
CREATE TABLE tDiagnostico (NomePrograma TEXT PRIMARY KEY, DataHoraUltimaAtualizacao TEXT, IntervaloAtualizacao INTEGER);

-- Telecommands queued for the trackers, and the events the center decoded
CREATE TABLE tMensagem (CodMsg INTEGER PRIMARY KEY, Descricao TEXT, DPLUS TEXT);
CREATE TABLE tTelecomando (IdSequencia INTEGER PRIMARY KEY AUTOINCREMENT, IdSeqMsg INTEGER,
    IdTerminal INTEGER, CodMsg INTEGER, Origem TEXT, DesabilitaGPRS INTEGER, IdUsuario INTEGER,
    Tokens1 TEXT, Tokens2 TEXT, StatusEnvio INTEGER, DataHoraEm TEXT, DataHoraRec TEXT, IP TEXT,
    Port INTEGER, Operadora INTEGER, CallProgress INTEGER, Tentativas INTEGER);
CREATE TABLE tUltimoTelecomando (IdTerminal INTEGER, CodMsg INTEGER, IdSequencia INTEGER, Status INTEGER,
    PRIMARY KEY (IdTerminal, CodMsg));
CREATE TABLE tOpRemota (IdSequencia INTEGER PRIMARY KEY, DiagnosticoOpRemota INTEGER);
CREATE TABLE tMensagemEnv (IdSequencia INTEGER PRIMARY KEY, Texto TEXT, ConfLeitura TEXT, StatusRec TEXT, IdMensagem INTEGER);
CREATE TABLE tTeleEvento (IdSequencia INTEGER PRIMARY KEY, IdTerminal INTEGER, CodMsg INTEGER, IdSeqMsg INTEGER,
    DataHoraEm TEXT, DataHoraRec TEXT, Evento INTEGER, TecnologiaEvento INTEGER, Localizacao TEXT);
CREATE TABLE tcfgposicao (IdSequencia INTEGER PRIMARY KEY, IdTerminal INTEGER, Intervalo_CSD INTEGER,
    Intervalo_SMS INTEGER, Intervalo_IP INTEGER, Intervalo_DPlus INTEGER, Intervalo_Dif_DPlus INTEGER, Periodo_Dif INTEGER);

-- Decoding of events: targets, custom events, pre-defined messages
CREATE TABLE tCfgAlvoVeic (IdSequencia INTEGER, IdTerminal INTEGER, NumOrdemRef INTEGER, Nome_Alvo TEXT);
CREATE TABLE tEventoPersonalizado (IdEvento INTEGER, Sistema INTEGER, Descricao TEXT, Tipo INTEGER,
    Modulo1_Porta1 INTEGER, Modulo2_Porta2 INTEGER, Modulo3_Porta3 INTEGER, Modulo4_Porta4 INTEGER,
    Modulo5_Porta5 INTEGER, Modulo6_Porta6 INTEGER, Modulo7_Porta7 INTEGER, Modulo8_Porta8 INTEGER,
    Modulo9_Porta9 INTEGER, Modulo10_Porta10 INTEGER, PRIMARY KEY (IdEvento, Sistema));
CREATE TABLE tDef_Modulo_Porta (Modulo INTEGER, Porta INTEGER, Descricao TEXT, TipoCompilador INTEGER,
    PRIMARY KEY (Modulo, Porta));
CREATE TABLE tDef_Variavel (Modulo INTEGER, Porta INTEGER, TipoLogico INTEGER, SQL_Processo TEXT, Identificador TEXT);
CREATE TABLE tMensagemPre_DPlus (IdMsg INTEGER, IdMsgSub INTEGER, Mensagem TEXT, PRIMARY KEY (IdMsg, IdMsgSub));

-- Formatted messages (macros)
CREATE TABLE tGrupoMacro (IdGrupo INTEGER PRIMARY KEY AUTOINCREMENT, Nome_Grupo TEXT);
CREATE TABLE tCfgMacro (idMacro INTEGER PRIMARY KEY, idultimo INTEGER, Titulo TEXT, Terminal INTEGER,
    idGrupo INTEGER, Enviado INTEGER, Hash INTEGER, TE INTEGER, TC INTEGER);
CREATE TABLE tCfgMacroCampos (idMacro INTEGER, idCampo INTEGER, Hash INTEGER, Nome TEXT, Tipo INTEGER,
    Tam INTEGER, lin INTEGER, col INTEGER, alin INTEGER, Obrig INTEGER, Repet INTEGER, Ordem INTEGER);
CREATE TABLE tMacroVeic (idMacro INTEGER, idTerminal INTEGER, Status INTEGER, Central INTEGER, IdSeq INTEGER);

-- Geofences, targets and routes (dbModRas, dbIxrivex)
CREATE TABLE tGrupoCerca (IdGrupoCerca INTEGER PRIMARY KEY, Nome TEXT);
CREATE TABLE tCerca (IdCerca INTEGER PRIMARY KEY AUTOINCREMENT, IdGrupoCerca INTEGER, Nome TEXT,
    Latitude REAL, Longitude REAL, Cidade TEXT, UF TEXT, CEP TEXT, Endereco TEXT, Numero TEXT,
    Bairro TEXT, Fone1 TEXT, Fone2 TEXT, Fax TEXT, Formato INTEGER, Tipo INTEGER, Lado_A REAL,
    Lado_B REAL, EntDeslacreBau INTEGER, EntDeslacreCabine INTEGER, EntDeslacreCarreta INTEGER,
    EntLibPortas INTEGER, EntDestrava INTEGER, EntLibMov INTEGER, EntLacreBau INTEGER,
    EntLacreCabine INTEGER, EntLacreCarreta INTEGER, EntAcao INTEGER, SaiLacreBau INTEGER,
    SaiLacreCabine INTEGER, SaiLacreCarreta INTEGER, SaiAtivaRastreador INTEGER, SaiAcao INTEGER);
CREATE TABLE tGrupo (IdGrupo INTEGER PRIMARY KEY, Nome_Grupo TEXT);
CREATE TABLE tAlvo (IdAlvo INTEGER PRIMARY KEY AUTOINCREMENT, IdGrupo INTEGER, Nome_Alvo TEXT,
    Lat_Alvo REAL, Lon_Alvo REAL, cid_alvo TEXT, UF_Alvo TEXT, CEP_Alvo TEXT, End_Alvo TEXT,
    Num_Alvo TEXT, Bairro_Alvo TEXT, Fone1_Alvo TEXT, Fone2_Alvo TEXT, Fax_Alvo TEXT, Email_Alvo TEXT,
    Nabert_Alvo INTEGER, Tabert_Alvo INTEGER, Deseng_Alvo INTEGER, Tmanobra_Alvo INTEGER,
    Dmanobra_Alvo INTEGER, PManobra INTEGER, PAbertBau INTEGER, Tolerancia_Alvo INTEGER);
CREATE TABLE tGrupoRota (IdGrupoRota INTEGER PRIMARY KEY, Nome TEXT);
CREATE TABLE tRota (IdRota INTEGER PRIMARY KEY AUTOINCREMENT, IdGrupoRota INTEGER, Nome TEXT, Tolerancia INTEGER);
CREATE TABLE tPontoRota (IDRota INTEGER, Latitude REAL, Longitude REAL);
CREATE TABLE TPerfilAlvo (IdPerfil INTEGER PRIMARY KEY, Nome TEXT);
CREATE TABLE TPerfilCerca (IdPerfil INTEGER PRIMARY KEY, Nome TEXT);

-- Operations and configuration profiles
CREATE TABLE tOpcoesOperacao (IdOpcao INTEGER PRIMARY KEY, NomeOpcao TEXT, CodMsgHex TEXT,
    TabelaConf TEXT, FlagCentralRastSeg TEXT);
-- A configuration table of the kind that tOpcoesOperacao.TabelaConf names: the rows with
-- IdTerminal 0 and IdSequencia 0 are the profiles' templates, the others their associations.
CREATE TABLE tCfgPerfil (IdConfig INTEGER, IdTerminal INTEGER, IdSequencia INTEGER, NomeConfig TEXT,
    FlagCentralRastSeg TEXT, FlagCentralSegRast TEXT);
CREATE TABLE tOperacao (IdOperacao INTEGER PRIMARY KEY, Nome TEXT);
CREATE TABLE tItensOperacao (IdOperacao INTEGER, IdConfiguracao INTEGER, NomeConfiguracao TEXT,
    IdOpcao INTEGER, NomeOpcaoConf TEXT, PRIMARY KEY (IdOperacao, IdConfiguracao)) WITHOUT ROWID;
CREATE TABLE tTransOperacao (IdTransOperacao INTEGER PRIMARY KEY AUTOINCREMENT, IdTerminal INTEGER,
    IdOperacao INTEGER, NomeOperacao TEXT, IdUsuario INTEGER, DtTransmissao TEXT, Status INTEGER);
CREATE TABLE tTransItensOperacao (IdTransOperacao INTEGER, IdConfiguracao INTEGER, IdOpcao INTEGER,
    IdSequencia INTEGER);

-- Transition tables and custom commands
CREATE TABLE tModTransicao (idModTransicao INTEGER PRIMARY KEY, Descricao TEXT, Sistema INTEGER,
    StatusHomologacao INTEGER);
CREATE TABLE tCfgTransicao (IdSequencia INTEGER PRIMARY KEY, IdTerminal INTEGER, IdModTransicao INTEGER,
    Descricao TEXT, Origem TEXT, IdUsuario INTEGER, DataHoraEm TEXT);
-- Items of a transition table sent (IdSequencia of its command), and of each model (IdSequencia 0)
CREATE TABLE tCfgItemTransicao (IdSequencia INTEGER, IdModTransicao INTEGER, Classe INTEGER,
    IdFuncProg INTEGER, DescricaoFuncProg TEXT);
