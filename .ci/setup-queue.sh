# Message queue: Debian's RabbitMQ broker on 127.0.0.1:5672, which Mono's System.Messaging uses.
if ! command -v rabbitmq-server >/dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq rabbitmq-server >/dev/null 2>&1
fi
export ERL_EPMD_ADDRESS=127.0.0.1
if ! rabbitmqctl -q -n rabbit@localhost status >/dev/null 2>&1; then
    # Mono's client opens a connection for each queue operation, so the broker gets room for many.
    nohup su rabbitmq -s /bin/sh -c "ulimit -n \$(ulimit -Hn); ERL_EPMD_ADDRESS=127.0.0.1 RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 \
        RABBITMQ_NODENAME=rabbit@localhost RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS='-kernel inet_dist_use_interface {127,0,0,1}' \
        /usr/lib/rabbitmq/bin/rabbitmq-server" >/tmp/rabbitmq.log 2>&1 &
    for i in $(seq 1 60); do
        rabbitmqctl -q -n rabbit@localhost await_startup >/dev/null 2>&1 && break
        sleep 1
    done
fi
