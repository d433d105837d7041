-- Esquema del punto de venta para el stand-in de SQL Server (PostgreSQL), con las columnas
-- que el colector consulta. Las banderas son enteros para que "= 0" y Convert.ToInt32 sirvan.

-- ISNULL de T-SQL.
CREATE OR REPLACE FUNCTION isnull(a anycompatible, b anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE(a, b)';

CREATE TABLE cheques (
    folio bigint NOT NULL,
    seriefolio varchar(10) NOT NULL DEFAULT '',
    idempresa varchar(10) NOT NULL DEFAULT '1',
    fecha timestamp,
    cierre timestamp,
    mesa varchar(20),
    idmesero varchar(10),
    idturno integer,
    pagado integer NOT NULL DEFAULT 0,
    cancelado integer NOT NULL DEFAULT 0,
    impreso integer NOT NULL DEFAULT 0,
    subtotal numeric(19,4) DEFAULT 0,
    total numeric(19,4) DEFAULT 0,
    descuentoimporte numeric(19,4) DEFAULT 0,
    idarearestaurant varchar(10),
    idcliente varchar(20),
    idclientedomicilio varchar(20),
    iddireccion varchar(20),
    orden integer,
    status_domicilio integer,
    arriborepartidor timestamp,
    salidarepartidor timestamp,
    empaquetado timestamp,
    estacion varchar(40),
    cargo numeric(19,4),
    totalconcargo numeric(19,4),
    foliotempcheques bigint
);

CREATE TABLE tempcheques (LIKE cheques INCLUDING DEFAULTS);

CREATE TABLE cheqdet (
    foliodet bigint NOT NULL,
    idproducto varchar(20),
    cantidad numeric(19,4) DEFAULT 0,
    precio numeric(19,4) DEFAULT 0,
    idcortesia varchar(10)
);

CREATE TABLE tempcheqdet (LIKE cheqdet INCLUDING DEFAULTS);

CREATE TABLE chequespagos (
    folio bigint NOT NULL,
    idformadepago varchar(10),
    importe numeric(19,4) DEFAULT 0
);

CREATE TABLE tempchequespagos (LIKE chequespagos INCLUDING DEFAULTS);

CREATE TABLE turnos (
    idturno integer NOT NULL,
    idempresa varchar(10) NOT NULL DEFAULT '1',
    apertura timestamp,
    cierre timestamp,
    cajero varchar(40),
    idestacion varchar(40)
);

CREATE TABLE mesas (
    idmesa varchar(20) NOT NULL,
    idarearestaurant varchar(10),
    estatus_ocupacion integer
);

CREATE TABLE meseros (idmesero varchar(10) NOT NULL, nombre varchar(60));
CREATE TABLE productos (idproducto varchar(20) NOT NULL, descripcion varchar(100), idgrupo varchar(10));
CREATE TABLE grupos (idgrupo varchar(10) NOT NULL, descripcion varchar(60));
CREATE TABLE formasdepago (idformadepago varchar(10) NOT NULL, descripcion varchar(60));
CREATE TABLE areasrestaurant (idarearestaurant varchar(10) NOT NULL, descripcion varchar(60));
CREATE TABLE direccionesdomicilio (idcliente varchar(20) NOT NULL, iddireccion varchar(20) NOT NULL, idcolonia varchar(10), district varchar(60));
CREATE TABLE colonias (idcolonia varchar(10) NOT NULL, descripcion varchar(60), idzona varchar(10));
CREATE TABLE zonasdomicilio (idzona varchar(10) NOT NULL, descripcion varchar(60));
