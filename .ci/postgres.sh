# PostgreSQL for the tests. Source it as root (`source .ci/postgres.sh`): installs Debian's
# postgresql when missing, starts the newest installed cluster, makes a login role with a password
# and CREATEDB for 127.0.0.1 and exports SATDM_PG_HOST/PORT/USER/PASSWORD for the tests.
# Idempotent and quiet; preset SATDM_PG_* values are kept. The tests fall back to the same
# defaults (127.0.0.1:5432, satdm/satdm) when the variables are unset.

satdm_pg_setup() {
  export SATDM_PG_HOST="${SATDM_PG_HOST:-127.0.0.1}"
  export SATDM_PG_USER="${SATDM_PG_USER:-satdm}"
  export SATDM_PG_PASSWORD="${SATDM_PG_PASSWORD:-satdm}"

  if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq >/dev/null &&
      DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null ||
      { echo "postgres.sh: could not install postgresql" >&2; return 1; }
  fi

  local version
  version="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"
  if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" { found = 1 } END { exit !found }'; then
    pg_createcluster "$version" main >/dev/null || return 1
  fi
  if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" && $4 == "online" { found = 1 } END { exit !found }'; then
    pg_ctlcluster "$version" main start || { echo "postgres.sh: could not start cluster $version/main" >&2; return 1; }
  fi
  export SATDM_PG_PORT="${SATDM_PG_PORT:-$(pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" { print $3 }')}"

  local i
  for i in $(seq 1 30); do
    pg_isready -q -h "$SATDM_PG_HOST" -p "$SATDM_PG_PORT" && break
    sleep 1
  done

  # Values go in as psql variables, quoted by psql (:'name').
  runuser -u postgres -- psql -q -X -p "$SATDM_PG_PORT" -v ON_ERROR_STOP=1 \
    -v role="$SATDM_PG_USER" -v pass="$SATDM_PG_PASSWORD" >/dev/null <<'SQL' || { echo "postgres.sh: could not create role" >&2; return 1; }
SELECT format('CREATE ROLE %I', :'role') WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'role') \gexec
SELECT format('ALTER ROLE %I LOGIN CREATEDB PASSWORD %L', :'role', :'pass') \gexec
SQL
}

satdm_pg_setup
